// Part of the SQL Server stand-in (not the real OnlineAk database): the three stored procedures
// the service calls, over the competition in stubs/competition.json, with the stored results
// kept in memory, with transactions that undo what they stored when rolled back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Stubs
{
    public class OnlineAkDatabase
    {
        private static readonly string[] EventColumns = { "IDEvent", "DateTime", "Distance", "Title", "Sponsor", "Day" };
        private static readonly SqlType[] EventTypes = { SqlType.Int, SqlType.DateTime, SqlType.Int, SqlType.NVarChar, SqlType.NVarChar, SqlType.Int };

        private static readonly string[] CompetitorColumns = { "CompetitorId", "Lane", "BIB", "FirstName", "LastName", "Nation", "TVName" };
        private static readonly SqlType[] CompetitorTypes = { SqlType.Int, SqlType.Int, SqlType.NVarChar, SqlType.NVarChar, SqlType.NVarChar, SqlType.NVarChar, SqlType.NVarChar };

        private static readonly string[] ResultColumns =
        {
            "PersonalId", "TimeTableId", "Place", "BIB", "ClubOrCountry", "FirstName", "LastName", "Lane", "Born", "Result", "Points", "Reaction",
            "Qualify", "Record", "RelayMembers", "PersonalBest", "SeasonBest", "QualifyBest", "RelayLabel", "Status", "StartCardType", "Result2"
        };

        private static long _lastDescriptor;

        private readonly Competition _competition;

        /// <summary>Per event id, the stored result rows (Place, Lane, BIB, Mark) by BIB.</summary>
        private readonly Dictionary<int, Dictionary<string, object[]>> _results = new Dictionary<int, Dictionary<string, object[]>>();

        public OnlineAkDatabase(string competitionFile)
        {
            _competition = Competition.Load(competitionFile);
        }

        /// <summary>A connection's open transaction: its descriptor, and how to undo what it stored, latest first.</summary>
        public class Transaction
        {
            public readonly long Descriptor = Interlocked.Increment(ref _lastDescriptor);
            public readonly Stack<Action> Undo = new Stack<Action>();
        }

        public Transaction Begin()
        {
            return new Transaction();
        }

        public void Commit(Transaction transaction)
        {
            transaction.Undo.Clear();
        }

        public void Rollback(Transaction transaction)
        {
            lock (_results)
            {
                while (transaction.Undo.Count > 0) transaction.Undo.Pop()();
            }
        }

        /// <summary>Runs a procedure, inside the transaction when it is not null.</summary>
        public void Call(string procedure, IDictionary<string, object> parameters, Transaction transaction, TdsWriter answer)
        {
            // Only the dbo.-qualified name is matched here, whereas SQL Server also finds these
            // procedures under their bare names or written in brackets.
            switch (procedure.ToLowerInvariant())
            {
                case "dbo.omega_gettimetable":
                    answer.ResultSet(EventColumns, EventTypes, _competition.Events.Select(EventRow).ToList());
                    break;
                case "dbo.omega_getstartlist":
                    var competition = GetEvent(Parameter(parameters, procedure, "@EventId"));
                    answer.ResultSet(EventColumns, EventTypes, new[] { EventRow(competition) });
                    answer.ResultSet(CompetitorColumns, CompetitorTypes, competition.Competitors
                        .Select(c => new object[] { c.Id, c.Lane, c.Bib, c.FirstName, c.LastName, c.Nation, c.TvName }).ToList());
                    break;
                case "dbo.omega_storeeventresults":
                    StoreEventResults(GetEvent(Parameter(parameters, procedure, "@EventId")), Parameter(parameters, procedure, "@OsvResultTable") as List<object[]>,
                        true.Equals(Parameter(parameters, procedure, "@GetResults")), transaction, answer);
                    break;
                default:
                    throw new DatabaseError(2812, "Could not find stored procedure '" + procedure + "'.");
            }
        }

        private static object Parameter(IDictionary<string, object> parameters, string procedure, string name)
        {
            object value;
            if (!parameters.TryGetValue(name, out value))
            {
                throw new DatabaseError(201, "Procedure or function '" + procedure + "' expects parameter '" + name + "', which was not supplied.");
            }

            return value;
        }

        private CompetitionEvent GetEvent(object id)
        {
            var competition = _competition.Events.FirstOrDefault(e => e.Id.ToString() == Convert.ToString(id));
            if (competition == null)
            {
                throw new DatabaseError(50000, "Event '" + id + "' does not exist.");
            }

            return competition;
        }

        private static object[] EventRow(CompetitionEvent e)
        {
            return new object[] { e.Id, e.DateTime, e.Distance, e.Title, e.Sponsor, e.Day };
        }

        /// <summary>
        /// Stores each row by BIB, a row with Delete set removing that BIB's result; with
        /// getResults, answers the event's results joined with its competitors, by place. Inside a
        /// transaction, each change also leaves how to undo it.
        /// </summary>
        private void StoreEventResults(CompetitionEvent competition, List<object[]> rows, bool getResults, Transaction transaction, TdsWriter answer)
        {
            List<object[]> stored;
            lock (_results)
            {
                Dictionary<string, object[]> results;
                if (!_results.TryGetValue(competition.Id, out results))
                {
                    _results[competition.Id] = results = new Dictionary<string, object[]>();
                }

                foreach (var row in rows ?? new List<object[]>())
                {
                    var bib = (string)row[2];
                    object[] previous;
                    results.TryGetValue(bib, out previous);
                    if (transaction != null)
                    {
                        transaction.Undo.Push(() =>
                        {
                            if (previous == null) results.Remove(bib);
                            else results[bib] = previous;
                        });
                    }

                    // A change goes into the shared store at once, so other connections can read
                    // it before the transaction commits. At its default READ COMMITTED level, SQL
                    // Server keeps such a change from other connections until commit.
                    if (true.Equals(row[4])) results.Remove(bib);
                    else results[bib] = row;
                }

                stored = results.Values.ToList();
            }

            if (!getResults)
            {
                return;
            }

            var resultRows = stored.OrderBy(r => { int place; return int.TryParse((string)r[0], out place) ? place : int.MaxValue; }).Select(r =>
            {
                var c = competition.Competitors.FirstOrDefault(x => x.Bib == (string)r[2]) ?? new Competitor();
                var mark = (string)r[3];
                var status = Competition.Statuses.Contains(mark) ? mark : null;
                return new object[]
                {
                    c.Id, competition.Id, r[0], r[2], c.Club, c.FirstName, c.LastName, r[1], null, mark, null, null,
                    null, null, null, null, null, null, null, status, null, null
                };
            }).ToList();

            var types = ResultColumns.Select(n => n == "PersonalId" || n == "TimeTableId" || n == "StartCardType" ? SqlType.Int : SqlType.NVarChar).ToArray();
            answer.ResultSet(ResultColumns, types, resultRows);
        }
    }
}

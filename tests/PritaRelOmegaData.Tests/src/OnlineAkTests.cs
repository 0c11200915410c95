/*
 * Exercises the OnlineAk data path against Stubs.TdsServer. Programme and start-list requests go
 * through a running TestService over TCP. Result frames go straight into a ResultsMessageProcessor
 * built with both repositories, and its forwarded UDP rows are checked. DalObjects is tested
 * directly for column mapping, error wrapping, connection reuse and transactions. Every test first
 * touches Stands.Sql, so the database server is listening before anything connects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.Server;
using PrireNix.Database;
using WelmeTia.Omega.Data.Events;
using WelmeTia.Omega.Data.Infrastructure.Configuration;
using WelmeTia.Omega.Data.Infrastructure.Interfaces;
using WelmeTia.Omega.Data.Infrastructure.Models;
using WelmeTia.Omega.Data.Models.Events;
using WelmeTia.Omega.Data.Models.Results;
using WelmeTia.Omega.Data.Receiving;
using WelmeTia.Omega.Data.Results;
using Xunit;

namespace PritaRel.Omega.Data.Tests
{
    public class OnlineAkTests
    {
        [Fact]
        public void ProgrammeRequestIsAnsweredWithEveryEvent()
        {
            Assert.NotNull(Stands.Sql);
            // An empty change still writes the default file with the test ports, so the service
            // listens on TestService.Port.
            using (TestService.Start(xml => { }))
            {
                var answer = Omega.Exchange(Omega.Frame("DVHRP"), "HTPET");

                // The answer is a count, then an HTPIT and HTPIE pair for each of the three
                // events, then HTPET.
                Assert.Equal("HTPNR HTPIT HTPIE HTPIT HTPIE HTPIT HTPIE HTPET", string.Join(" ", answer.Select(m => m.Type)));
                // The count is right-aligned in six characters.
                Assert.Equal("     3", answer[0].Payload);
                // HTPIT holds the event id and a short code, then the title padded to 50 and the
                // sponsor padded to 25. An event without a sponsor gets 25 spaces, as the next
                // record shows.
                Assert.Equal("10001       100M" + "100 m men final".PadRight(50) + "Prague Energy".PadRight(25), answer[1].Payload);
                Assert.Equal("10001            14:05", answer[2].Payload);
                Assert.Equal("10002       400M" + "400 m women heats".PadRight(50) + new string(' ', 25), answer[3].Payload);
                // HTPET carries no payload, so the parser gives null.
                Assert.Null(answer[7].Payload);
            }
        }

        [Fact]
        public void StartListRequestIsAnsweredWithTheEventsCompetitorsInFixedWidthRecords()
        {
            Assert.NotNull(Stands.Sql);
            using (TestService.Start(xml => { }))
            {
                // Leading spaces in the requested id are accepted.
                var answer = Omega.Exchange(Omega.Frame("DVHRS", "  10001"), "HTSET");

                // The answer is a count and the event's own HTPIT and HTPIE. Then comes an HTSIC
                // for each of the four competitors, each followed by an HTSIE except the third,
                // and finally HTSET.
                Assert.Equal("HTSNC HTPIT HTPIE HTSIC HTSIE HTSIC HTSIE HTSIC HTSIC HTSIE HTSET", string.Join(" ", answer.Select(m => m.Type)));
                Assert.Equal("  4", answer[0].Payload);
                Assert.Equal("10001            14:05", answer[2].Payload);
                // HTSIC holds the order in 2 and the bib in 5 characters, then the surname and
                // first name in 15 each, and a 25-character field, here CZE.
                Assert.Equal(" 1  101" + "Novak".PadRight(15) + "Jan".PadRight(15) + "CZE".PadRight(25), answer[3].Payload);
                Assert.Equal(" 1  101Jan Novak", answer[4].Payload);
                // Longer values are cut to their field widths: 15, 15 and 25 characters here.
                Assert.Equal(" 2  102Oberhollenzer-SMaximilian-AlexBosnia and Herzegovina Fe", answer[5].Payload);
                // HTSIE gives first name and surname in one field after the same order and bib
                // prefix.
                Assert.Equal(" 2  102Maximilian-Alexander Oberhollenzer-Schwarz of Inns", answer[6].Payload);

                using (var client = Omega.Connect())
                {
                    // A non-numeric id gets no answer within 700 ms, only a logged warning.
                    Omega.Send(client, Omega.Frame("DVHRS", "ABC"));
                    Assert.Empty(Omega.Read(client, "HTSET", 700));
                    Assert.True(Log.Has("Will accept only integral event identification"));
                }
            }

            // Built directly with a repository that returns no start list. The answer still has
            // the count, the event's pair and HTSET, but no competitor records.
            var noCompetitors = new StartListMessageProcessor(DefaultConfiguration.Load(), new NoStartList()).ProcessMessages(new[] { new ReceivedMessage("DVHRS", "10001") });
            Assert.Equal("HTSNC HTPIT HTPIE HTSET", string.Join(" ", noCompetitors.Select(m => m.Type)));
        }

        /// <summary>A race whose procedure returned no second result set.</summary>
        private class NoStartList : ICompetitionRepository
        {
            public IEnumerable<CompetitionProgramItem> GetProgramOfCompetition()
            {
                return null;
            }

            public IEnumerable<StartListItem> GetStartList(int eventId, out CompetitionProgramItem programItem)
            {
                // The event record still exists, with an empty title, so only the competitor list
                // is missing.
                programItem = new CompetitionProgramItem { IDEvent = eventId, Title = "" };
                return null;
            }
        }

        private static ResultsMessageProcessor Processor(IConfiguration configuration)
        {
            // Both repositories are always built, so the configuration's DataSourceType alone
            // decides where results go. Remote rows leave through a fresh UdpClient to the
            // SendRemote endpoints.
            var dalObjects = new DalObjects(new DalObjectsSettings { ConnectionString = configuration.DataConnectionString });
            return new ResultsMessageProcessor(new OnlineAkEventResultRepository(dalObjects), new Ak2EventResultRepository(configuration), new ResultsMessageFilter(),
                new RemoteResultsSender(configuration.SendRemote, new UdpClient()), configuration, null);
        }

        private static void Process(ResultsMessageProcessor processor, params byte[][] frames)
        {
            // Frames are joined and parsed into one batch, as the receiver would hand them over.
            processor.ProcessMessages(new DefaultMessageParser().ParseMessages(Omega.Frames(frames)).ToArray());
        }

        private static string[] ReceiveRows(UdpClient remote, int timeTableId)
        {
            var datagram = Omega.Receive(remote);
            // Byte 0 is a marker, bytes 1 to 4 the text length and bytes 5 to 8 the time-table id
            // as an Int32. The text runs from byte 9 to just before the last byte, hence length
            // minus 10. RemoveEmptyEntries drops the empty piece after the final newline.
            Assert.Equal(timeTableId, BitConverter.ToInt32(datagram, 5));
            return Encoding.UTF8.GetString(datagram, 9, datagram.Length - 10).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void OnlineAkResultsAreStoredAndTheReturnedRowsForwarded()
        {
            Assert.NotNull(Stands.Sql);
            using (var remote = Omega.Listen(7111))
            {
                // The app config selects OnlineAk and sends remote rows to port 7111, which this
                // test listens on.
                var processor = Processor(DefaultConfiguration.Load());

                // DVSNR names event 10002. Each DVRCC is place in 3, bib in 5, lane in 2 and mark
                // in 12 characters, and DVRFC ends the batch.
                Process(processor, Omega.Frame("DVSNR", "10002"), Omega.Frame("DVRCC", "  1  201 5       52.10"),
                    Omega.Frame("DVRCC", "  2  202 6       53.00"), Omega.Frame("DVRFC"));
                var rows = ReceiveRows(remote, 10002);
                // The forwarded rows are what the store procedure returned: row id, place and bib,
                // then the competitor's details, lane and mark, and empty columns after them.
                Assert.Equal("601\t1\t201\tSokol Brno\tEva\tKralova\t5\t\t52.10\t\t\t\t\t\t\t\t\t\t\t\t\t", rows[0]);
                Assert.StartsWith("602\t2\t202\tSK Kladno\tAnna\tHorakova\t6\t\t53.00\t", rows[1]);

                // A DVRCS frame for bib 202 in lane 6 removes that result, so the next forward
                // holds only row 601.
                Process(processor, Omega.Frame("DVSNR", "10002"), Omega.Frame("DVRCS", "  202 6"), Omega.Frame("DVRFC"));
                Assert.Equal(new[] { "601\t1\t201" }, ReceiveRows(remote, 10002).Select(r => string.Join("\t", r.Split('\t').Take(3))));
            }
        }

        [Fact]
        public void AutomaticSendsShortIdentificationsToAk2AndLongerOnesToOnlineAk()
        {
            Assert.NotNull(Stands.Sql);
            Assert.NotNull(Stands.Ak2);
            var configuration = DefaultConfiguration.Load();
            // Switches the loaded configuration to Automatic through reflection and leaves the
            // rest of the app config in place.
            typeof(DefaultConfiguration).GetProperty("DataSourceType").SetValue(configuration, "Automatic");
            // Kept so the test can prove below that a new ranking object was stored, not just that
            // its values match.
            var ak2Before = Stands.Ak2.GetRanking("103");

            using (var remote = Omega.Listen(7111))
            {
                // Within one batch, the three-digit id 103 goes to Ak2 and the five-digit id 10003
                // goes to OnlineAk.
                Process(Processor(configuration), Omega.Frame("DVSNR", "103"), Omega.Frame("DVRCC", "  1  301 0        7.85"),
                    Omega.Frame("DVSNR", "10003"), Omega.Frame("DVRCC", "  1  301 0        7.91"), Omega.Frame("DVRFC"));

                Assert.Equal("7.85", Stands.Ak2.GetRanking("103").Rows.Single().Result);
                Assert.NotSame(ak2Before, Stands.Ak2.GetRanking("103"));
                // The OnlineAk event's stored row is forwarded under id 10003.
                Assert.StartsWith("701\t1\t301\tUSK Praha\tKarel\tCerny\t0\t\t7.91\t", ReceiveRows(remote, 10003).Single());

                // Without an OnlineAk repository the longer identification is not stored, and the next event still is.
                Process(new ResultsMessageProcessor(new Ak2EventResultRepository(configuration), new ResultsMessageFilter(), new RemoteResultsSender(configuration.SendRemote, new UdpClient()), configuration, null),
                    Omega.Frame("DVSNR", "10003"), Omega.Frame("DVRCC", "  1  301 0        7.91"), Omega.Frame("DVSNR", "103"), Omega.Frame("DVRCC", "  1  301 0        7.80"), Omega.Frame("DVRFC"));
                // 7.80 replaces 7.85, so processing went on past the skipped event.
                Assert.Equal("7.80", Stands.Ak2.GetRanking("103").Rows.Single().Result);
            }
        }

        /// <summary>
        /// Maps only the Sponsor column. Its private setter is still filled, as the later assertion
        /// shows.
        /// </summary>
        private class SponsorItem
        {
            [Column]
            public string Sponsor { get; private set; }
        }

        [Fact]
        public void DalObjectsLeavesNullColumnsAndReportsMissingColumnsAndProcedureErrors()
        {
            Assert.NotNull(Stands.Sql);
            var dalObjects = new DalObjects();

            IList<CompetitionProgramItem> items;
            // The factory supplies each row's starting object. A NULL column leaves that value
            // alone, so the second event keeps "kept".
            dalObjects.GetItems("dbo.omega_GetTimeTable", () => new CompetitionProgramItem { Sponsor = "kept" }, out items);
            Assert.Equal(new[] { "Prague Energy", "kept", "City of Prague" }, items.Select(i => i.Sponsor));
            IList<SponsorItem> sponsors;
            dalObjects.GetItems("dbo.omega_GetTimeTable", () => new SponsorItem(), out sponsors);
            Assert.Equal("Prague Energy", sponsors[0].Sponsor);

            IList<StartListItem> wrongItems;
            // StartListItem expects columns this procedure does not return, so mapping fails with
            // PropertyResultNotFoundException.
            Assert.Throws<PropertyResultNotFoundException>(() => dalObjects.GetItems("dbo.omega_GetTimeTable", () => new StartListItem(), out wrongItems));

            CompetitionProgramItem programItem;
            // Event 99999 makes the procedure fail, and the SqlException comes wrapped in a
            // DatabaseException.
            var error = Assert.Throws<DatabaseException>(() => new OnlineAkCompetitionRepository(dalObjects).GetStartList(99999, out programItem));
            Assert.IsType<SqlException>(error.InnerException);

            // A call that fails after opening its own connection gives it back, so a pool of one
            // serves the next call.
            var onePool = new DalObjects(new DalObjectsSettings { ConnectionString = "Server=127.0.0.1,14331;User Id=omega;Password=omega;Max Pool Size=1;Connect Timeout=2" });
            // Two passes make four failing calls on a pool of one connection, so each call must
            // find that connection free again.
            for (var i = 0; i < 2; i++)
            {
                Assert.Contains("CommandText", Assert.Throws<DatabaseException>(() => onePool.GetReader("")).InnerException.Message);
                Assert.Contains("CommandText", Assert.Throws<DatabaseException>(() => onePool.ExecuteReader("", null, r => { })).InnerException.Message);
            }
        }

        [Fact]
        public void TransactionKeepsWhatItStoredOnlyWhenCommitted()
        {
            Assert.NotNull(Stands.Sql);
            var dalObjects = new DalObjects();
            // One row of the table-valued parameter: place, lane, bib, mark and a delete flag.
            var row = new SqlDataRecord(new SqlMetaData("Place", SqlDbType.VarChar, 20), new SqlMetaData("Lane", SqlDbType.VarChar, 20),
                new SqlMetaData("BIB", SqlDbType.VarChar, 20), new SqlMetaData("Mark", SqlDbType.VarChar, 20), new SqlMetaData("Delete", SqlDbType.Bit));
            row.SetValues("1", "4", "104", "10.12", false);
            // With GetResults true, the procedure also returns the event's results; bibs passes a
            // null table and reads them.
            Func<object, SqlParameter[]> parameters = table => new[]
            {
                new SqlParameter("@EventId", SqlDbType.VarChar) { Value = "10001" }, new SqlParameter("@OsvResultTable", SqlDbType.Structured) { Value = table },
                new SqlParameter("@GetResults", SqlDbType.Bit) { Value = true }
            };
            Func<DalTransaction, IEnumerable<string>> bibs = transaction =>
            {
                IList<PersonalResult> results;
                // The call is expected to return 0, and the results are mapped onto
                // PersonalResult.
                Assert.Equal(0, dalObjects.GetItems(transaction, "dbo.omega_StoreEventResults", parameters(null), () => new PersonalResult(), out results));
                return results.Select(r => r.BIB);
            };

            // The first pass disposes the transaction without Commit and the second commits; only
            // after the commit does bib 104 remain outside the transaction.
            foreach (var commit in new[] { false, true })
            {
                using (var transaction = DalTransaction.Begin())
                {
                    dalObjects.CRUD(transaction, "dbo.omega_StoreEventResults", parameters(new[] { row }));
                    // A read on the same transaction already sees the stored row.
                    Assert.Contains("104", bibs(transaction));
                    if (commit) transaction.Commit();
                }

                // A null transaction reads outside any transaction.
                Assert.Equal(commit, bibs(null).Contains("104"));
            }
        }
    }
}

/*
 * Reads competition data through IDalObjects from stored procedures. The program comes from one
 * procedure, mapped into a new CompetitionProgramItem per row. The start list comes from a
 * procedure with two result sets. The first row of the first set fills the race header, and the
 * second set is mapped into start list items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PrireNix.Database;
using WelmeTia.Omega.Data.Models.Events;

namespace WelmeTia.Omega.Data.Events
{
    public class OnlineAkCompetitionRepository : ICompetitionRepository
    {
        private readonly IDalObjects _dalObjects;

        public OnlineAkCompetitionRepository(IDalObjects dalObjects)
        {
            if (dalObjects == null) throw new ArgumentNullException(nameof(dalObjects));
            _dalObjects = dalObjects;
        }

        public IEnumerable<CompetitionProgramItem> GetProgramOfCompetition()
        {
            IList<CompetitionProgramItem> items;
            // The list is returned as GetItems filled it through the out argument.
            _dalObjects.GetItems("dbo.omega_GetTimeTable", () => new CompetitionProgramItem(), out items);
            return items;
        }


        public IEnumerable<StartListItem> GetStartList(int eventId, out CompetitionProgramItem programItem)
        {
            var parameters = new[]
            {
                new SqlParameter("@EventId",SqlDbType.Int) { Value = eventId }
            };

            IList<StartListItem> items = null;
            // A lambda cannot assign an out parameter, so the header is filled in this local.
            // Created up front, it is handed back even when no header row arrives, and then it
            // keeps its default values.
            var tmpProgramItem = new CompetitionProgramItem();

            _dalObjects.ExecuteReader("dbo.omega_GetStartlist",parameters,reader =>
            {
                // Only the first row of the first result set is used as the header.
                if (reader.Read())
                {
                    _dalObjects.FillEntity(reader, tmpProgramItem);
                }

                // If there is no second result set, items stays null and null is returned.
                if (reader.NextResult())
                {
                    items = _dalObjects.GetItems(reader, () => new StartListItem());
                }
            });

            programItem = tmpProgramItem;
            return items;
        }

    }
}

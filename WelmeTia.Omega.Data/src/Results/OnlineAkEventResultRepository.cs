/*
 * Stores an event's competitor results through the dbo.omega_StoreEventResults stored procedure.
 * The results go in as a table-valued parameter built by SqlRecordUtil, together with the event
 * identification and optional wind. When the caller asks for processed results, the procedure runs
 * through GetItems and each returned row is mapped to a new PersonalResult. Otherwise it runs
 * through CRUD and the method returns null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using PrireNix.Database;
using WelmeTia.Omega.Data.Models.Results;
using WelmeTia.Omega.Data.Utils;

namespace WelmeTia.Omega.Data.Results
{
    public class OnlineAkEventResultRepository : IEventResultRepository
    {
        private readonly IDalObjects _dalObjects;

        public OnlineAkEventResultRepository(IDalObjects dalObjects)
        {
            if (dalObjects == null)
            {
                throw new ArgumentNullException("dalObjects");
            }

            _dalObjects = dalObjects;
        }

        public IList<PersonalResult> Store(EventResult eventResult, bool getProcessedResults)
        {
            if (eventResult == null)
            {
                // A null event result stores nothing and returns null, the same value as the path
                // that stores without reading results back.
                return null;
            }

            var resultTable = SqlRecordUtil.GetResultTableSqlRecords(eventResult.CompetitorResults);

            if (getProcessedResults)
            {
                IList<PersonalResult> processedResults;
                // Wind is sent as DBNull when it is null, so the parameter always carries a value.
                _dalObjects.GetItems(
                    "dbo.omega_StoreEventResults",
                    new[]
                    {
                        new SqlParameter("@EventId", SqlDbType.VarChar) { Value = eventResult.Identification },
                        new SqlParameter("@OsvResultTable", SqlDbType.Structured) { Value = resultTable },
                        new SqlParameter("@GetResults", SqlDbType.Bit) { Value = true },
                        new SqlParameter("@Wind", SqlDbType.VarChar) { Value = (object)eventResult.Wind ?? DBNull.Value }
                    },
                    () => new PersonalResult(),
                    out processedResults);
                return processedResults;
            }

            // Both branches send @GetResults as true; whether rows come back depends only on using
            // CRUD here rather than GetItems.
            _dalObjects.CRUD(
                "dbo.omega_StoreEventResults",
                new[]
                {
                    new SqlParameter("@EventId", SqlDbType.VarChar) { Value = eventResult.Identification },
                    new SqlParameter("@OsvResultTable", SqlDbType.Structured) { Value = resultTable },
                    new SqlParameter("@GetResults", SqlDbType.Bit) { Value = true },
                    new SqlParameter("@Wind", SqlDbType.VarChar) { Value = (object)eventResult.Wind ?? DBNull.Value }
                });

            return null;
        }
    }
}

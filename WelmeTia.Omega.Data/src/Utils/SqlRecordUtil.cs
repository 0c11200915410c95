/*
 * Turns competitor results into SqlDataRecord rows with the five columns Place, Lane, BIB, Mark
 * and Delete, which is the row form ADO.NET accepts for table-valued parameters.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SqlServer.Server;
using WelmeTia.Omega.Data.Models.Results;

namespace WelmeTia.Omega.Data.Utils
{
    internal static class SqlRecordUtil
    {
        /// <summary>
        /// The column order here fixes ordinals 0 to 4 used by the setters below; each string
        /// column holds up to 20 characters.
        /// </summary>
        private static readonly SqlMetaData[] ResultTableMetaData = new[]
        {
            new SqlMetaData("Place", SqlDbType.VarChar, 20),
            new SqlMetaData("Lane", SqlDbType.VarChar, 20),
            new SqlMetaData("BIB", SqlDbType.VarChar, 20),
            new SqlMetaData("Mark", SqlDbType.VarChar, 20),
            new SqlMetaData("Delete", SqlDbType.Bit)
        };

        public static IList<SqlDataRecord> GetResultTableSqlRecords(IEnumerable<CompetitorResult> competitorResults)
        {
            if (competitorResults == null)
            {
                return null;
            }

            var results = competitorResults.Select(i =>
            {
                var sqlRecord = new SqlDataRecord(ResultTableMetaData);

                // A null string becomes a database NULL, while an empty string stays an empty
                // string.
                if (i.Place == null)
                {
                    sqlRecord.SetDBNull(0);
                }
                else
                {
                    sqlRecord.SetString(0, i.Place);
                }

                if (i.Lane == null)
                {
                    sqlRecord.SetDBNull(1);
                }
                else
                {
                    sqlRecord.SetString(1, i.Lane);
                }

                if (i.BIB == null)
                {
                    sqlRecord.SetDBNull(2);
                }
                else
                {
                    sqlRecord.SetString(2, i.BIB);
                }

                if (i.Mark == null)
                {
                    sqlRecord.SetDBNull(3);
                }
                else
                {
                    sqlRecord.SetString(3, i.Mark);
                }

                sqlRecord.SetBoolean(4, i.Delete);

                return sqlRecord;
            }).ToList();

            // Empty input gives null, just as null input does, because ADO.NET rejects an empty
            // record list as a table-valued parameter value but accepts null.
            return results.Count == 0 ? null : results;
        }
    }
}

/*
 * Deletes files in the service's log folder, under the common application data directory, whose
 * last write time is older than a given number of days. Any error while listing or deleting is
 * logged and swallowed, so one failure ends the sweep without reaching the caller.
 */
using System;
using System.IO;
using log4net;

namespace PritaRel.Omega.Data.Service
{
    public static class LogHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LogHelper));

        public static void ClearOldLogFiles(int daysOld)
        {
            Log.InfoFormat("Clearing log files older than {0} days", daysOld);

            try
            {
                // With daysOld = 30 at noon on day 31, files last written before noon on day 1 are
                // removed; a log still being written is kept.
                var lastWriteTimeLimit = DateTime.Now.AddDays(-daysOld);

                // Only files directly in the folder are examined, and a missing folder throws into
                // the catch below.
                foreach (var file in Directory.GetFiles(GetLogFilesLocation()))
                {
                    var fileInfo = new FileInfo(file);

                    if (fileInfo.LastWriteTime < lastWriteTimeLimit)
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear older log files", ex);
            }
        }

     
        private static string GetLogFilesLocation()
        {

            return Path.Combine(new string[]
                {Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "On line system", "PritaRel", "OmegaData", "Logs"});
        }
    }
}

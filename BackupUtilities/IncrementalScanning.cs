using System;
using SqlItemQueue;

namespace BackupUtilities
{
    /// <summary>
    /// Totals of what the next incremental backup of a job copies: the items queued for it.
    /// </summary>
    public class IncrementalScanning
    {
        private static Logging mLog = new Logging(Logging.LogFile.Backup);

        // "/T files folders bytes": the launcher drops the three-character command before the totals
        public string GetIncrementalBackupTotals(Guid jobGuid)
        {
            uint files = 0;
            uint folders = 0;
            ulong bytes = 0;
            new SQLiteFiles(SqlDatabaseType.BackupQueues, mLog).GetQueuedTotals(jobGuid, ref files, ref folders, ref bytes);
            return "/T " + files.ToString() + " " + folders.ToString() + " " + bytes.ToString();
        }
    }
}

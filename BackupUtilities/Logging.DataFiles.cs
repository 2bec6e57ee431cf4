using System.IO;
using SqlItemQueue;

namespace BackupUtilities
{
    /// <summary>
    /// Paths of the data files beside the programs: the jobs list and one SQLite database per
    /// SqlDatabaseType, plus a file versions database per job.
    /// </summary>
    public partial class Logging
    {
        private static readonly string[] mDatabaseNames = { "BackupQueues", "History", "CollectedErrors", "CollectedErrorsShadow", "CollectedWatcher",
            "BackupReports", "File", "Pause", "Transaction", "Backup", "Errors", "BackupHLink", "RealtimeHLink", "RealtimeQueue", "Snapshot", "CloudBackup" };

        public static string GetBackupJobsPath()
        {
            return Path.Combine(GetAppPath(), "BackupJobs.xml");
        }

        // The database of one kind (the lowest kind named when several are)
        public static string GetSqlDatabasePath(SqlDatabaseType type)
        {
            int bit = 0;
            while (bit < mDatabaseNames.Length - 1 && ((int)type & (1 << bit)) == 0)
            {
                bit++;
            }
            return Path.Combine(GetAppPath(), mDatabaseNames[bit] + ".db3");
        }

        public static string GetBackupDatabasePath()
        {
            return GetSqlDatabasePath(SqlDatabaseType.Backup);
        }

        public static string GetErrorDatabasePath()
        {
            return GetSqlDatabasePath(SqlDatabaseType.Errors);
        }

        public static string GetVersionsDatabasePath(string shortGuid)
        {
            return Path.Combine(GetAppPath(), "Versions_" + shortGuid + ".db3");
        }
    }
}

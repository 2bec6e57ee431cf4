using BackupUtilities;

namespace SqlItemQueue
{
    /// <summary>
    /// The errors of files a backup through a shadow copy (or to the cloud) could not copy: the
    /// CollectedErrorsShadow database, as the cloud backup names it. InsertShadowCopyError stores
    /// the failed file's row.
    /// </summary>
    public class SQLiteShadowErrors : SQLiteFiles
    {
        // The flag of the older callers (always false) chooses no other database.
        public SQLiteShadowErrors(bool flag, Logging log) : base(SqlDatabaseType.CollectedErrorsShadow, log)
        {
        }
    }
}

/*
 * Appends one row per backup run to a Reports table. The constructor opens the database once under
 * the lock, and each AccessDatabase call opens its own connection under the same static lock. That
 * lock serialises inserts from all instances in the process.
 */
using System;
using BackupUtilities;
using Microsoft.Data.Sqlite;

namespace SqlItemQueue
{
    /// <summary>
    /// The backup reports database: one row per finished or failed run.
    /// </summary>
    public class SQLiteReports
    {
        /// <summary>
        /// There is no key, so storing the same run twice gives two rows; the VALUES positions in
        /// AccessDatabase follow this column order.
        /// </summary>
        private const string CreateSql = "CREATE TABLE IF NOT EXISTS Reports (JobGuid TEXT, Start TEXT, Stop TEXT, Full INTEGER, Files INTEGER, Bytes INTEGER, DelErrors INTEGER, ShaErrors INTEGER, ShaBytes INTEGER, Status INTEGER)";

        /// <summary>
        /// The lock is static, so separate SQLiteReports objects never write at the same time.
        /// </summary>
        private static readonly object mDbLock = new object();
        private readonly string mDbPath;
        private readonly Logging mLog;

        public SQLiteReports(SqlDatabaseType type, Logging log)
        {
            mLog = log ?? new Logging(Logging.LogFile.Server);
            mDbPath = Logging.GetSqlDatabasePath(type);
            lock (mDbLock)
            {
                // An exception here is not caught and leaves the constructor.
                SQLiteDatabase.Open(mDbPath, CreateSql).Dispose();
            }
        }

        /// <summary>
        /// Adds the run to the reports.
        /// </summary>
        public bool AccessDatabase(SQLiteReportItem item, DatabaseAccessType access, int options)
        {
            try
            {
                lock (mDbLock)
                {
                    using (SqliteConnection db = SQLiteDatabase.Open(mDbPath, CreateSql))
                    {
                        // A null Start or Stop is stored as an empty string, and the unsigned byte
                        // counts are cast to signed 64-bit values.
                        SQLiteDatabase.Command(db, "INSERT INTO Reports VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", item.JobGuid.ToString(), item.Start ?? string.Empty,
                            item.Stop ?? string.Empty, item.Full, item.Files, (long)item.Bytes, item.DelErrors, item.ShaErrors, (long)item.ShaBytes, item.Status).ExecuteNonQuery();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteReports.AccessDatabase: Exception error=" + ex.Message);
                // Any failure is logged and reported as false; no row is written.
                return false;
            }
        }
    }
}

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
        private static readonly object mDbLock = new object();
        private readonly string mConnectionString;
        private readonly Logging mLog;

        public SQLiteReports(SqlDatabaseType type, Logging log)
        {
            mLog = log ?? new Logging(Logging.LogFile.Server);
            mConnectionString = new SqliteConnectionStringBuilder { DataSource = Logging.GetSqlDatabasePath(type) }.ToString();
            lock (mDbLock)
            {
                using (SqliteConnection connection = Open())
                {
                    Execute(connection, "CREATE TABLE IF NOT EXISTS Reports (JobGuid TEXT, Start TEXT, Stop TEXT, Full INTEGER, Files INTEGER, Bytes INTEGER, DelErrors INTEGER, ShaErrors INTEGER, ShaBytes INTEGER, Status INTEGER)", null);
                }
            }
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(mConnectionString);
            connection.Open();
            return connection;
        }

        private static void Execute(SqliteConnection connection, string sql, SQLiteReportItem item)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (item != null)
                {
                    command.Parameters.AddWithValue("$job", item.JobGuid.ToString());
                    command.Parameters.AddWithValue("$start", item.Start ?? string.Empty);
                    command.Parameters.AddWithValue("$stop", item.Stop ?? string.Empty);
                    command.Parameters.AddWithValue("$full", item.Full);
                    command.Parameters.AddWithValue("$files", item.Files);
                    command.Parameters.AddWithValue("$bytes", (long)item.Bytes);
                    command.Parameters.AddWithValue("$del", item.DelErrors);
                    command.Parameters.AddWithValue("$sha", item.ShaErrors);
                    command.Parameters.AddWithValue("$shabytes", (long)item.ShaBytes);
                    command.Parameters.AddWithValue("$status", item.Status);
                }
                command.ExecuteNonQuery();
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
                    using (SqliteConnection connection = Open())
                    {
                        Execute(connection, "INSERT INTO Reports VALUES ($job, $start, $stop, $full, $files, $bytes, $del, $sha, $shabytes, $status)", item);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteReports.AccessDatabase: Exception error=" + ex.Message);
                return false;
            }
        }
    }
}

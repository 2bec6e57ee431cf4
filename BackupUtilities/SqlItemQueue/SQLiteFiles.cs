/*
 * Keeps the file rows of backup jobs in one SQLite table, with one row per job GUID, item number
 * and path. AccessDatabase inserts, replaces or deletes single rows, and a Queued insert also
 * counts the rows stored under a folder. GetSqlItem reads a page of one job item into memory,
 * closes the connection, and then passes each row to mCallback. For BootShadowCopy it then deletes
 * the rows it passed on, so repeated calls at offset 0 drain the item. Each database method opens
 * and disposes its own connection, and mCallback must be set before GetSqlItem reads a page that
 * has rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using BackupUtilities;

namespace SqlItemQueue
{
    /// <summary>
    /// A file database of one SqlDatabaseType: rows of SQLiteFileItem, one per job, item and path.
    /// GetSqlItem hands the rows of a job item to mCallback a page at a time.
    /// </summary>
    public partial class SQLiteFiles
    {
        /// <summary>
        /// GetSqlItem compares the returned int only with ERROR_CANCELLED and ERROR_DISK_FULL, and
        /// ignores any other value; the item is passed by ref, but changes to it are not written
        /// back to the table.
        /// </summary>
        public delegate int SqlItemCallback(ref SQLiteFileItem item);
        /// <summary>
        /// GetSqlItem calls this outside any try block, so it must be set before a page with rows
        /// is read.
        /// </summary>
        public SqlItemCallback mCallback = null;

        /// <summary>
        /// These are Win32 error codes: FindFiles returns the first two, and GetSqlItem checks
        /// callback results against the last two.
        /// </summary>
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_DISK_FULL = 112;
        private const int ERROR_CANCELLED = 1223;

        /// <summary>
        /// The UNIQUE key makes INSERT OR IGNORE and INSERT OR REPLACE act on the same job, item
        /// and path, and the AUTOINCREMENT Id gives the insertion order that QueueResults sorts by.
        /// </summary>
        private const string CreateSql = "CREATE TABLE IF NOT EXISTS Files (Id INTEGER PRIMARY KEY AUTOINCREMENT, SetGuid TEXT, ItemNum INTEGER, Path TEXT, " +
            "OldPath TEXT, Dir INTEGER, BackupPath TEXT, BackupDate TEXT, Size INTEGER, CopyPermissions INTEGER, Result INTEGER, UNIQUE (SetGuid, ItemNum, Path))";
        /// <summary>
        /// ReadItem reads by ordinal in this order (0 Id through 10 Result), so reordering these
        /// names breaks it.
        /// </summary>
        private const string Columns = "Id, SetGuid, ItemNum, Path, OldPath, Dir, BackupPath, BackupDate, Size, CopyPermissions, Result";

        private string mDbPath;
        private Logging mLog;

        public SQLiteFiles(SqlDatabaseType type, Logging log)
        {
            // No connection is opened here; every database method opens its own.
            mDbPath = Logging.GetSqlDatabasePath(type);
            mLog = log;
        }

        private SqliteConnection OpenDatabase()
        {
            // Every caller wraps the returned connection in using, so no connection outlives one
            // method call.
            return SQLiteDatabase.Open(mDbPath, CreateSql);
        }

        public bool AccessDatabase(SQLiteFileItem item, DatabaseAccessType accessType)
        {
            return AccessDatabase(item, accessType, false);
        }

        public bool AccessDatabase(SQLiteFileItem item, DatabaseAccessType accessType, bool logAccess)
        {
            int count = 0;
            // The folder count is thrown away; only the Queued path of the full overload sets it.
            return AccessDatabase(item, accessType, ref count, logAccess);
        }

        /// <summary>
        /// Stores (or replaces), adds when new (Ignore), or removes (DB_REMOVE) the item's row.
        /// Queued adds a folder row and counts the rows already stored below the folder.
        /// </summary>
        public bool AccessDatabase(SQLiteFileItem item, DatabaseAccessType accessType, ref int count, bool logAccess)
        {
            try
            {
                using (SqliteConnection db = OpenDatabase())
                {
                    if (accessType == DatabaseAccessType.DB_REMOVE)
                    {
                        // ItemNum is not in the WHERE clause, so the path is removed from every
                        // item of the job.
                        SQLiteDatabase.Command(db, "DELETE FROM Files WHERE SetGuid = @p0 AND Path = @p1", item.SetGuid.ToString(), item.Path).ExecuteNonQuery();
                    }
                    else
                    {
                        // Ignore and Queued keep an existing row with the same key. Other types
                        // replace it: SQLite deletes the old row and inserts a new one with a new
                        // Id, which moves it to the end of the QueueResults order.
                        string insert = accessType == DatabaseAccessType.Ignore || accessType == DatabaseAccessType.Queued ? "INSERT OR IGNORE" : "INSERT OR REPLACE";
                        // Size is stored as a signed 64-bit integer and CopyPermissions as 0 or 1;
                        // ReadItem converts both back.
                        SQLiteDatabase.Command(db, insert + " INTO Files (SetGuid, ItemNum, Path, OldPath, Dir, BackupPath, BackupDate, Size, CopyPermissions, Result) " +
                            "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", item.SetGuid.ToString(), item.ItemNum, item.Path, item.OldPath, item.Dir,
                            item.BackupPath, item.BackupDate, (long)item.Size, item.CopyPermissions ? 1 : 0, item.Result).ExecuteNonQuery();
                        // Only Queued writes count; other access types leave the caller's value as
                        // it was.
                        if (accessType == DatabaseAccessType.Queued)
                        {
                            // Both "C:\Data" and "C:\Data\" become "C:\Data\" (length 8), so
                            // substr(Path,1,8) matches "C:\Data\a.txt" but not "C:\Database\x".
                            // The comparison uses binary collation and is case-sensitive. A folder
                            // row stored without the trailing backslash does not count itself.
                            string folder = item.Path.TrimEnd('\\') + "\\";
                            count = Convert.ToInt32(SQLiteDatabase.Command(db, "SELECT COUNT(*) FROM Files WHERE SetGuid = @p0 AND ItemNum = @p1 AND substr(Path, 1, @p2) = @p3",
                                item.SetGuid.ToString(), item.ItemNum, folder.Length, folder).ExecuteScalar());
                        }
                    }
                }
                // Logging runs only after a successful write, once the connection has been
                // disposed.
                if (logAccess && Logging.IsDetailedLogging)
                {
                    mLog.LogText("AccessDatabase: " + accessType.ToString() + " -> " + item.Path);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a UNIQUE conflict or a null item.Path in the Queued
                // step, ends here with false; count keeps its previous value.
                mLog.LogError("AccessDatabase: " + accessType.ToString() + " exception error=" + ex.Message + " path=" + item.Path);
                return false;
            }
        }

        /// <summary>
        /// Reads up to limit rows of a job item from offset and passes each to mCallback.
        /// BootShadowCopy removes the rows it hands on, so the next page starts at offset 0 again.
        /// rowsRead gets the number of rows read; a cancel or full disk from the callback stops
        /// the page and is returned.
        /// </summary>
        public int GetSqlItem(Guid jobGuid, int itemNum, int offset, int limit, DatabaseAccessOptions options, DatabaseQueryOrder order, ref int rowsRead)
        {
            // ids runs parallel to items, so the BootShadowCopy delete can remove each handed row
            // by its Id.
            List<long> ids = new List<long>();
            List<SQLiteFileItem> items = new List<SQLiteFileItem>();
            // rowsRead is cleared up front, so the early error return reports 0.
            rowsRead = 0;
            try
            {
                using (SqliteConnection db = OpenDatabase())
                {
                    // QueueResults returns rows in insertion order. ByNameAsc sorts
                    // case-insensitively, for example "a.txt" before "B.txt". Any other order is
                    // binary, where "B.txt" comes before "a.txt".
                    string orderBy = options == DatabaseAccessOptions.QueueResults ? "Id" : order == DatabaseQueryOrder.ByNameAsc ? "Path COLLATE NOCASE" : "Path";
                    // BootShadowCopy always reads from offset 0, because it deletes the rows it
                    // hands on.
                    using (SqliteDataReader reader = SQLiteDatabase.Command(db, "SELECT " + Columns + " FROM Files WHERE SetGuid = @p0 AND ItemNum = @p1 ORDER BY " + orderBy +
                        " LIMIT @p2 OFFSET @p3", jobGuid.ToString(), itemNum, limit, options == DatabaseAccessOptions.BootShadowCopy ? 0 : offset).ExecuteReader())
                    {
                        // The whole page is read and the connection disposed before any callback
                        // runs, so no reader or connection is open during the callbacks.
                        while (reader.Read())
                        {
                            ids.Add(reader.GetInt64(0));
                            items.Add(ReadItem(reader));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("GetSqlItem: Exception error=" + ex.Message);
                // A read failure returns the exception's HResult without calling the callback, and
                // rowsRead stays 0.
                return ex.HResult;
            }

            int result = 0;
            // handed includes the row whose callback stopped the loop. With limit 100 and
            // ERROR_DISK_FULL on the third row, handed is 3, rows 1 to 3 are deleted and rows 4 to
            // 100 stay.
            int handed = 0;
            foreach (SQLiteFileItem row in items)
            {
                SQLiteFileItem item = row;
                int itemResult = mCallback(ref item);
                handed++;
                // Other non-zero callback results do not stop the page.
                if (itemResult == ERROR_CANCELLED || itemResult == ERROR_DISK_FULL)
                {
                    result = itemResult;
                    break;
                }
            }

            if (options == DatabaseAccessOptions.BootShadowCopy)
            {
                try
                {
                    using (SqliteConnection db = OpenDatabase())
                    {
                        for (int i = 0; i < handed; i++)
                        {
                            // Each row is deleted by its own statement on one shared connection,
                            // with no transaction around them.
                            SQLiteDatabase.Command(db, "DELETE FROM Files WHERE Id = @p0", ids[i]).ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The rows stay, so asking again would hand on the same page for ever
                    mLog.LogError("GetSqlItem: Remove rows exception error=" + ex.Message);
                    return ex.HResult;
                }
            }
            rowsRead = items.Count;
            // The result is 0 unless a callback returned ERROR_CANCELLED or ERROR_DISK_FULL.
            return result;
        }

        private static SQLiteFileItem ReadItem(SqliteDataReader reader)
        {
            // The constructor's argument order differs from the column order: OldPath (4) comes
            // before Path (3). Only OldPath, BackupPath and BackupDate may be NULL; the other
            // columns are read as non-null.
            return new SQLiteFileItem(reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetString(3), reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7), (ulong)reader.GetInt64(8), new Guid(reader.GetString(1)), reader.GetInt32(2), reader.GetInt32(9) != 0, reader.GetInt32(10));
        }

        // Counts the job's file rows, folder rows and file bytes
        internal void GetQueuedTotals(Guid jobGuid, ref uint files, ref uint folders, ref ulong bytes)
        {
            try
            {
                // Bit 0 of Dir marks a folder, and SUM over a comparison counts the rows where it
                // is 1. COALESCE turns the NULL of an empty job into 0. For example, rows with Dir
                // 0 and Size 10, Dir 1 and Size 4096, and Dir 2 and Size 5 give files 2, folders 1
                // and bytes 15.
                using (SqliteConnection db = OpenDatabase())
                using (SqliteDataReader reader = SQLiteDatabase.Command(db, "SELECT COALESCE(SUM(Dir & 1 = 0), 0), COALESCE(SUM(Dir & 1), 0), COALESCE(SUM(CASE WHEN Dir & 1 = 0 THEN Size ELSE 0 END), 0) " +
                    "FROM Files WHERE SetGuid = @p0", jobGuid.ToString()).ExecuteReader())
                {
                    reader.Read();
                    files = (uint)reader.GetInt64(0);
                    folders = (uint)reader.GetInt64(1);
                    bytes = (ulong)reader.GetInt64(2);
                }
            }
            catch (Exception ex)
            {
                // On failure the totals keep whatever values the caller passed in.
                mLog.LogError("GetQueuedTotals: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the files of a folder before it is backed up: 0 when the folder can be listed,
        /// else the Win32 error (an unavailable drive gives ERROR_PATH_NOT_FOUND).
        /// </summary>
        public int FindFiles(string dirPath, Guid jobGuid, int itemNum, int storedItems)
        {
            try
            {
                int found = 0;
                // EnumerateFiles is lazy, so a missing folder or a denied access throws inside
                // this loop, within the try. Subfolders are not searched.
                foreach (string file in Directory.EnumerateFiles(dirPath))
                {
                    found++;
                }
                if (Logging.IsDetailedLogging)
                {
                    mLog.LogText("FindFiles: " + dirPath + " files=" + found.ToString() + " stored items=" + storedItems.ToString() + " job=" + jobGuid.ToString() + " item=" + itemNum.ToString());
                }
                // An empty folder also returns 0; the count only goes to the detailed log.
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied is returned without being logged.
                return ERROR_ACCESS_DENIED;
            }
            catch (Exception ex)
            {
                mLog.LogError("FindFiles: " + dirPath + " exception error=" + ex.Message);
                // Any other failure, such as a missing drive or folder or a bad path, is logged
                // and reported as ERROR_PATH_NOT_FOUND.
                return ERROR_PATH_NOT_FOUND;
            }
        }
    }
}

/*
 * Each public method opens its own connection through OpenDatabase and disposes it before
 * returning, so no connection or transaction outlives a call. Any exception is caught, logged
 * through mLog with the catalogue path or the item id, and turned into false, 0, an empty string
 * or an unchanged ref value. AccessDatabase writes rows, and FindFolderId walks down a source path
 * one folder at a time. GetSqlParentPath walks back up from an item to its top folder, and
 * GetFolderChildItems streams one folder's children to mCallback.
 */
using System;
using BackupUtilities;
using Microsoft.Data.Sqlite;

namespace SqlItemQueue
{
    /// <summary>
    /// Catalogue of one cloud backup: a tree of folders and files in a SQLite database, each row
    /// pointing at its parent folder's id. The backup adds rows with AccessDatabase(item,
    /// SetSourceItems); restores and the restore window walk the tree by parent id and kind.
    /// </summary>
    public class SQLiteCloudDrive
    {
        public delegate int CloudDriveItemCallback(SQLiteCloudDriveItem item, string database);

        /// <summary>
        /// Called for each row GetFolderChildItems reads, with this catalogue's path; a non-zero
        /// result stops the query and is returned.
        /// </summary>
        public CloudDriveItemCallback mCallback;

        private const string mColumns = "Id, ParentId, FileName, Type, Attributes, FileSize, CreationTime, LastWriteTime, LastAccessTime, Permissions";
        /// <summary>
        /// The index on (ParentId, Type) matches the WHERE of the child, folder-id and size
        /// queries. Id has no unique constraint, so inserting an item again adds a second row, and
        /// FindFolderId takes the newest one by rowid.
        /// </summary>
        private const string CreateSql = "CREATE TABLE IF NOT EXISTS CloudDrive (Id TEXT NOT NULL, ParentId TEXT NOT NULL, FileName TEXT NOT NULL, Type INTEGER NOT NULL, " +
            "Attributes INTEGER, FileSize INTEGER, CreationTime INTEGER, LastWriteTime INTEGER, LastAccessTime INTEGER, Permissions TEXT); " +
            "CREATE INDEX IF NOT EXISTS CloudDriveParent ON CloudDrive (ParentId, Type)";
        private readonly string mDatabasePath;
        private readonly Logging mLog;

        public SQLiteCloudDrive(string databasePath, Logging log)
        {
            mDatabasePath = databasePath;
            mLog = log;
        }

        /// <summary>
        /// The create statements go with every open, so the table and index exist before the first
        /// query, even on a new file.
        /// </summary>
        private SqliteConnection OpenDatabase()
        {
            return SQLiteDatabase.Open(mDatabasePath, CreateSql);
        }

        /// <summary>
        /// Unsigned values are stored as signed 64-bit integers, and the casts here undo those in
        /// AccessDatabase. A size above long.MaxValue comes back unchanged, and a NULL Permissions
        /// becomes empty.
        /// </summary>
        private static SQLiteCloudDriveItem ReadItem(SqliteDataReader reader)
        {
            return new SQLiteCloudDriveItem(reader.GetString(0), reader.GetString(1), reader.GetString(2), (ushort)reader.GetInt32(3), (uint)reader.GetInt64(4),
                (ulong)reader.GetInt64(5), (ulong)reader.GetInt64(6), (ulong)reader.GetInt64(7), (ulong)reader.GetInt64(8))
            {
                Permissions = reader.IsDBNull(9) ? string.Empty : reader.GetString(9)
            };
        }

        /// <summary>
        /// Only SetSourceItems is handled; any other kind is logged and returns false without
        /// touching the table. The result is true once the row is inserted.
        /// </summary>
        public bool AccessDatabase(SQLiteCloudDriveItem item, DatabaseAccessType accessType)
        {
            try
            {
                using (SqliteConnection connection = OpenDatabase())
                {
                    switch (accessType)
                    {
                        case DatabaseAccessType.SetSourceItems:
                            // Unsigned fields are cast to long because SQLite integers are signed
                            // 64-bit.
                            using (SqliteCommand command = SQLiteDatabase.Command(connection, "INSERT INTO CloudDrive (" + mColumns + ") VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                                item.Id, item.ParentId, item.FileName, (int)item.Type, (long)item.Attributes, (long)item.FileSize,
                                (long)item.CreationTime, (long)item.LastWriteTime, (long)item.LastAccessTime, item.Permissions))
                            {
                                command.ExecuteNonQuery();
                            }
                            return true;
                        default:
                            mLog.LogError("SQLiteCloudDrive.AccessDatabase: Unsupported access type=" + accessType.ToString());
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches failures to open or create the database file.
                mLog.LogError("SQLiteCloudDrive.AccessDatabase: Exception error=" + ex.Message + " database=" + mDatabasePath);
                return false;
            }
        }

        /// <summary>
        /// Finds the id of folder dir ("C:\Data\Sub"): a top folder is found by its full path, a
        /// folder below it by its name under its parent's id. rootId is the parent id of top
        /// folders ("0"); root ("C:\") ends the search. parentId stays empty when not found.
        /// </summary>
        public void GetSqlParentId(string dir, string root, string rootId, ref string parentId)
        {
            // Cleared first, so a miss or an exception leaves it empty, not with the caller's old
            // value.
            parentId = string.Empty;
            try
            {
                using (SqliteConnection connection = OpenDatabase())
                {
                    // Trailing backslashes are trimmed, so "C:\Data\" matches the stored
                    // "C:\Data", and root "C:\" becomes "C:" for the length test in FindFolderId.
                    parentId = FindFolderId(connection, dir.TrimEnd('\\'), root.TrimEnd('\\'), rootId) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteCloudDrive.GetSqlParentId: Exception error=" + ex.Message + " folder=" + dir);
            }
        }

        /// <summary>
        /// For dir "C:\Data\Sub", root "C:" and rootId "0": no top folder named "C:\Data\Sub"
        /// exists, so it recurses on "C:\Data", which is found under "0" as, say, "F1". It then
        /// looks for "Sub" under "F1". "C:\Other", with no top folder, fails through "C:" and
        /// returns null.
        /// </summary>
        private string FindFolderId(SqliteConnection connection, string dir, string root, string rootId)
        {
            using (SqliteCommand command = SQLiteDatabase.Command(connection, "SELECT Id FROM CloudDrive WHERE ParentId = @p0 AND FileName = @p1 AND Type = @p2 ORDER BY rowid DESC LIMIT 1",
                rootId, dir, (int)SQLiteFiles.SourceTypes.Directory))
            {
                object id = command.ExecuteScalar();
                if (id != null)
                {
                    return (string)id;
                }
            }
            // A plain name has no backslash, and a path no longer than root has reached the drive;
            // either ends the search.
            int i = dir.LastIndexOf('\\');
            if (i <= 0 || dir.Length <= root.Length)
            {
                return null;
            }
            string parent = FindFolderId(connection, dir.Substring(0, i), root, rootId);
            if (parent == null)
            {
                return null;
            }
            // Root is empty here because the name has no backslash, so a miss stops at the check
            // above.
            return FindFolderId(connection, dir.Substring(i + 1), string.Empty, parent);
        }

        /// <summary>
        /// Builds the full source path of item id of the given kind from its folder chain:
        /// "C:\Data" + "\Sub" + "\a.txt".
        /// </summary>
        public void GetSqlParentPath(string id, ushort type, ref string path)
        {
            path = string.Empty;
            try
            {
                using (SqliteConnection connection = OpenDatabase())
                {
                    // It stays null when the item is missing, so the loop is skipped and path
                    // stays empty.
                    string parentId = null;
                    using (SqliteCommand command = SQLiteDatabase.Command(connection, "SELECT ParentId, FileName FROM CloudDrive WHERE Id = @p0 AND Type = @p1", id, (int)type))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            parentId = reader.GetString(0);
                            path = reader.GetString(1);
                        }
                    }
                    // Walks up the folders to the top folder, whose name is its full path.
                    while (parentId != null)
                    {
                        using (SqliteCommand command = SQLiteDatabase.Command(connection, "SELECT ParentId, FileName FROM CloudDrive WHERE Id = @p0 AND Type = @p1", parentId, (int)SQLiteFiles.SourceTypes.Directory))
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            // Set to null before reading, so the walk ends at the first id with no
                            // folder row. Top folders point at "0", which has no row.
                            parentId = null;
                            if (reader.Read())
                            {
                                parentId = reader.GetString(0);
                                // Item "a.txt" in "Sub" (F2) gives "Sub\a.txt", then F2's parent
                                // "C:\Data" gives "C:\Data\Sub\a.txt". TrimEnd keeps a top folder
                                // "C:\" from doubling the backslash.
                                path = reader.GetString(1).TrimEnd('\\') + "\\" + path;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteCloudDrive.GetSqlParentPath: Exception error=" + ex.Message + " id=" + id);
            }
        }

        /// <summary>
        /// Passes each child of folder id of the given kind (CloudDriveDataTypes) to mCallback;
        /// count gets the number of rows read. Returns 0 or the callback's non-zero result.
        /// </summary>
        public int GetFolderChildItems(string id, ushort type, DatabaseQueryOrder order, ref int count)
        {
            int hResult = 0;
            count = 0;
            try
            {
                // Normal sorts with SQLite's default BINARY collation, which is case-sensitive
                // with upper case first. ByNameAsc adds NOCASE.
                string sql = "SELECT " + mColumns + " FROM CloudDrive WHERE ParentId = @p0 AND Type = @p1 ORDER BY FileName" + (order == DatabaseQueryOrder.ByNameAsc ? " COLLATE NOCASE" : string.Empty);
                using (SqliteConnection connection = OpenDatabase())
                using (SqliteCommand command = SQLiteDatabase.Command(connection, sql, id, (int)type))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The row that stops the query is counted too. Without a callback, every
                        // row is just counted.
                        count++;
                        if (mCallback != null)
                        {
                            hResult = mCallback(ReadItem(reader), mDatabasePath);
                            if (hResult != 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, count holds the rows read so far and the last callback
                // result is returned.
                mLog.LogError("SQLiteCloudDrive.GetFolderChildItems: Exception error=" + ex.Message + " id=" + id);
            }
            return hResult;
        }

        /// <summary>
        /// Attributes keeps the caller's value when there is no row, the column is NULL, or the
        /// query fails.
        /// </summary>
        public void GetFolderAttributes(string id, ushort type, ref uint attributes)
        {
            try
            {
                using (SqliteConnection connection = OpenDatabase())
                using (SqliteCommand command = SQLiteDatabase.Command(connection, "SELECT Attributes FROM CloudDrive WHERE Id = @p0 AND Type = @p1", id, (int)type))
                {
                    object value = command.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                    {
                        // The scalar comes back boxed as long, so it must be unboxed to long
                        // before narrowing to uint.
                        attributes = (uint)(long)value;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteCloudDrive.GetFolderAttributes: Exception error=" + ex.Message + " id=" + id);
            }
        }

        /// <summary>
        /// Number and total size of the children of folder id of the given kind.
        /// </summary>
        public void GetFileSizeTotalForFolder(string id, ushort type, ref ulong files, ref ulong bytes)
        {
            // A folder with no children of that kind gives 0 and 0 through COALESCE. On an
            // exception, both refs keep the caller's values.
            try
            {
                using (SqliteConnection connection = OpenDatabase())
                using (SqliteCommand command = SQLiteDatabase.Command(connection, "SELECT COUNT(*), COALESCE(SUM(FileSize), 0) FROM CloudDrive WHERE ParentId = @p0 AND Type = @p1", id, (int)type))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        files = (ulong)reader.GetInt64(0);
                        bytes = (ulong)reader.GetInt64(1);
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteCloudDrive.GetFileSizeTotalForFolder: Exception error=" + ex.Message + " id=" + id);
            }
        }

        /// <summary>
        /// This matches on Id alone, without Type, and takes the first row the query returns. A
        /// missing row, NULL or failure gives 0.
        /// </summary>
        public ulong GetSqlCloudFileSize(string id)
        {
            try
            {
                using (SqliteConnection connection = OpenDatabase())
                using (SqliteCommand command = SQLiteDatabase.Command(connection, "SELECT FileSize FROM CloudDrive WHERE Id = @p0", id))
                {
                    object value = command.ExecuteScalar();
                    return (value == null || value == DBNull.Value) ? 0 : (ulong)(long)value;
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("SQLiteCloudDrive.GetSqlCloudFileSize: Exception error=" + ex.Message + " id=" + id);
                return 0;
            }
        }
    }
}

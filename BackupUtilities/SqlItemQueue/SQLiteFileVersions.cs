/*
 * Keeps a per-job table of file versions: each row pairs a source path with the version folder a
 * copy went to and the local time it was recorded. Each call that touches the data opens its own
 * connection, creating the table when it is missing, and closes it before returning. Row Id order
 * is the order copies were recorded, so the folder lists give each folder once, by its earliest
 * row. A read-only instance turns AccessVersions into a no-op that returns false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using BackupUtilities;

namespace SqlItemQueue
{
    /// <summary>
    /// The file versions of one job (Logging.GetVersionsDatabasePath): each copy of a file is
    /// recorded with the version folder it went to.
    /// </summary>
    public partial class SQLiteFileVersions
    {
        /// <summary>
        /// The autoincrementing Id keeps insertion order, which the MIN(Id) orderings rely on.
        /// </summary>
        private const string CreateSql = "CREATE TABLE IF NOT EXISTS Versions (Id INTEGER PRIMARY KEY AUTOINCREMENT, Source TEXT, VersionFolder TEXT, BackupDate TEXT)";

        private string mDbPath;
        private bool mReadOnly;
        private Logging mLog;

        public SQLiteFileVersions(string shortGuid, bool readOnly, Logging log)
        {
            mDbPath = Logging.GetVersionsDatabasePath(shortGuid);
            mReadOnly = readOnly;
            mLog = log;
        }

        /// <summary>
        /// Records (Insert and the other adds) or removes (DB_REMOVE) a version of source kept in
        /// the version folder; the shape of BackupObject.FileVersionDelegate.
        /// </summary>
        public bool AccessVersions(string source, string versionFolder, DatabaseAccessType accessType)
        {
            // Nothing is written, and the caller sees the same false as for a failed write.
            if (mReadOnly)
            {
                return false;
            }
            try
            {
                using (SqliteConnection db = SQLiteDatabase.Open(mDbPath, CreateSql))
                {
                    // DB_REMOVE deletes every row of that exact source and folder pair; every
                    // other access type inserts a new row, so recording the same pair twice leaves
                    // two rows.
                    if (accessType == DatabaseAccessType.DB_REMOVE)
                    {
                        SQLiteDatabase.Command(db, "DELETE FROM Versions WHERE Source = @p0 AND VersionFolder = @p1", source, versionFolder).ExecuteNonQuery();
                    }
                    else
                    {
                        // BackupDate is local time in a sortable text form.
                        SQLiteDatabase.Command(db, "INSERT INTO Versions (Source, VersionFolder, BackupDate) VALUES (@p0, @p1, @p2)", source, versionFolder,
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                mLog.LogError("AccessVersions: Exception error=" + ex.Message + " file=" + source);
                return false;
            }
        }

        // Removes the records of one version folder
        public void RemoveVersionFolder(string versionFolder)
        {
            // Unlike the other methods, this one catches nothing, so a failure to open or delete
            // reaches the caller.
            using (SqliteConnection db = SQLiteDatabase.Open(mDbPath, CreateSql))
            {
                SQLiteDatabase.Command(db, "DELETE FROM Versions WHERE VersionFolder = @p0", versionFolder).ExecuteNonQuery();
            }
        }

        // The version folders of the job, oldest first
        public List<string> GetVersionFolders()
        {
            List<string> folders = new List<string>();
            try
            {
                using (SqliteConnection db = SQLiteDatabase.Open(mDbPath, CreateSql))
                using (SqliteDataReader reader = SQLiteDatabase.Command(db, "SELECT VersionFolder FROM Versions GROUP BY VersionFolder ORDER BY MIN(Id)").ExecuteReader())
                {
                    while (reader.Read())
                    {
                        folders.Add(reader.GetString(0));
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("GetVersionFolders: Exception error=" + ex.Message);
            }
            return folders;
        }
    }
}

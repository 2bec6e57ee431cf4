using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace SqlItemQueue
{
    /// <summary>
    /// The versions of one file, for the restore window (010).
    /// </summary>
    public partial class SQLiteFileVersions
    {
        /// <summary>
        /// The version folders, oldest first, that hold a copy of the source file path, each in
        /// the shape of versionRoot (a version folder with its drive folder and a trailing '\',
        /// e.g. "E:\Backups\230102-1530@~#\C\"); only those beside versionRoot's version folder.
        /// </summary>
        public List<string> GetFileVersions(string path, string versionRoot)
        {
            List<string> folders = new List<string>();
            try
            {
                int marker = versionRoot.IndexOf("@~");
                string backupFolder = marker > 11 ? versionRoot.Substring(0, marker - 11) : string.Empty;
                using (SqliteConnection db = SQLiteDatabase.Open(mDbPath, CreateSql))
                using (SqliteDataReader reader = SQLiteDatabase.Command(db, "SELECT VersionFolder FROM Versions WHERE Source = @p0 COLLATE NOCASE GROUP BY VersionFolder ORDER BY MIN(Id)", path).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string folder = reader.GetString(0).TrimEnd('\\') + "\\";
                        // The drive letter of a stored folder may differ (the caller matches from
                        // the second character on).
                        if (backupFolder.Length == 0 || folder.Substring(1).StartsWith(backupFolder.Substring(1), StringComparison.OrdinalIgnoreCase))
                        {
                            folders.Add(folder);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.LogError("GetFileVersions: Exception error=" + ex.Message + " file=" + path);
            }
            return folders;
        }
    }
}

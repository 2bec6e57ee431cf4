using System;
using System.IO;
using Microsoft.Data.Sqlite;
using BackupUtilities;

namespace SqlItemQueue
{
    /// <summary>
    /// The queue upkeep the server does: empty, test, reset, purge a job from several
    /// databases, move a job's rows to another database, and count a job's rows.
    /// </summary>
    public partial class SQLiteFiles
    {
        /// <summary>
        /// The backup queue (the snapshot queue on the cloning edition).
        /// </summary>
        public SQLiteFiles(bool cloning, Logging log) : this(cloning ? SqlDatabaseType.Snapshot : SqlDatabaseType.BackupQueues, log)
        {
        }

        public void Clear()
        {
            using (SqliteConnection db = OpenDatabase())
            {
                SQLiteDatabase.Command(db, "DELETE FROM Files").ExecuteNonQuery();
            }
        }

        public bool IsEmpty()
        {
            using (SqliteConnection db = OpenDatabase())
            {
                return SQLiteDatabase.Command(db, "SELECT EXISTS (SELECT 1 FROM Files)").ExecuteScalar().ToString() == "0";
            }
        }

        /// <summary>
        /// A database that failed is started again empty.
        /// </summary>
        public void ResetDatabase(Logging log)
        {
            try
            {
                SqliteConnection.ClearAllPools();
                File.Delete(mDbPath);
                log.LogText("ResetDatabase: " + mDbPath + " reset");
            }
            catch (Exception ex)
            {
                log.LogError("ResetDatabase: " + mDbPath + " Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Removes the job's rows from every database the flags name.
        /// </summary>
        public void PurgeSqlItemsInJob(Guid jobGuid, SqlDatabaseType databases)
        {
            for (int bit = 0; bit < 16; bit++)
            {
                SqlDatabaseType type = (SqlDatabaseType)(1 << bit);
                if ((databases & type) != 0 && File.Exists(Logging.GetSqlDatabasePath(type)))
                {
                    using (SqliteConnection db = SQLiteDatabase.Open(Logging.GetSqlDatabasePath(type), CreateSql))
                    {
                        SQLiteDatabase.Command(db, "DELETE FROM Files WHERE SetGuid = @p0", jobGuid.ToString()).ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the job's rows of this database into the target database.
        /// </summary>
        public void TransferDatebaseItems(Guid jobGuid, SqlDatabaseType target)
        {
            SQLiteFiles targetDb = new SQLiteFiles(target, mLog);
            using (targetDb.OpenDatabase())
            {
            }
            using (SqliteConnection db = OpenDatabase())
            {
                SQLiteDatabase.Command(db, "ATTACH DATABASE @p0 AS target", targetDb.mDbPath).ExecuteNonQuery();
                string columns = Columns.Substring(Columns.IndexOf(',') + 2);
                SQLiteDatabase.Command(db, "INSERT OR REPLACE INTO target.Files (" + columns + ") SELECT " + columns + " FROM Files WHERE SetGuid = @p0", jobGuid.ToString()).ExecuteNonQuery();
                SQLiteDatabase.Command(db, "DELETE FROM Files WHERE SetGuid = @p0", jobGuid.ToString()).ExecuteNonQuery();
                SQLiteDatabase.Command(db, "DETACH DATABASE target").ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The job's files (rows that are not folders), their bytes, and the rows that failed.
        /// </summary>
        public void GetFileTotalsForJob(Guid jobGuid, ref uint fileTotal, ref ulong byteTotal, ref uint errorTotal)
        {
            using (SqliteConnection db = OpenDatabase())
            using (SqliteDataReader reader = SQLiteDatabase.Command(db, "SELECT COUNT(*), IFNULL(SUM(Size), 0), IFNULL(SUM(Result <> 0), 0) FROM Files WHERE SetGuid = @p0 AND (Dir & 1) = 0", jobGuid.ToString()).ExecuteReader())
            {
                reader.Read();
                fileTotal = (uint)reader.GetInt64(0);
                byteTotal = (ulong)reader.GetInt64(1);
                errorTotal = (uint)reader.GetInt64(2);
            }
        }

        /// <summary>
        /// The job's files on one volume ("C:\").
        /// </summary>
        public void GetFileTotalsForJobVolume(string volume, Guid jobGuid, ref uint fileTotal)
        {
            using (SqliteConnection db = OpenDatabase())
            {
                fileTotal = Convert.ToUInt32(SQLiteDatabase.Command(db, "SELECT COUNT(*) FROM Files WHERE SetGuid = @p0 AND (Dir & 1) = 0 AND Path LIKE @p1", jobGuid.ToString(), volume + "%").ExecuteScalar());
            }
        }
    }
}

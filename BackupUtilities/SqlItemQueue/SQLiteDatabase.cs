/*
 * Opens a SQLite file and runs the caller's create statement on every open, so a missing file or
 * table exists before first use; command values bind as @p0, @p1 and so on, in argument order.
 */
using Microsoft.Data.Sqlite;

namespace SqlItemQueue
{
    /// <summary>
    /// Opens the SQLite databases of the wrappers and builds their commands; values always go in
    /// as parameters @p0, @p1, ...
    /// </summary>
    internal static class SQLiteDatabase
    {
        static SQLiteDatabase()
        {
            // Sets up the native SQLite provider once, before any connection opens.
            SQLitePCL.Batteries_V2.Init();
        }

        public static SqliteConnection Open(string path, string createSql)
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            connection.Open();
            Command(connection, createSql).ExecuteNonQuery();
            return connection;
        }

        public static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // A null value is bound as DBNull, so it is stored as SQL NULL.
                command.Parameters.AddWithValue("@p" + i.ToString(), values[i] ?? System.DBNull.Value);
            }
            return command;
        }
    }
}

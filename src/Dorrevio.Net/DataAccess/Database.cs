/*
 * Opens a new connection for each call from the ConnectionString setting. Execute runs one
 * statement with named parameters on a connection of its own and closes that connection before it
 * returns.
 */
using Microsoft.Data.Sqlite;

using Dorrevio.Net.Settings;

namespace Dorrevio.Net.DataAccess
{
    // The SQLite database of the ConnectionString setting; its tables are in schema.sql.
    internal static class Database
    {
        public static SqliteConnection Open()
        {
            var conn = new SqliteConnection(AppSetting.Get(WEBSITE_SETTING.ConnectionString));
            conn.Open();
            return conn;
        }

        public static void Execute(string sql, params (string name, object value)[] args)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in args) {
                // A null value is sent as SQL NULL through DBNull.Value.
                cmd.Parameters.AddWithValue(name, value ?? System.DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }
    }
}

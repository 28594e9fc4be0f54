using Microsoft.Data.Sqlite;

namespace Oblenix.Tests;

// Reads the site's database file to check what a page stored, and sets up rows a test needs.
public static class Database
{
    /// <summary>
    /// The default path climbs from the test build folder to the site's src/App_Data.
    /// </summary>
    public static readonly string File = Environment.GetEnvironmentVariable("DB_PATH") ?? Path.Combine(AppContext.BaseDirectory, "../../../../../src/App_Data/oblenix.db");

    public static string Value(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + File + ";Mode=ReadOnly");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A missing row and a NULL both come back as "".
        return Convert.ToString(command.ExecuteScalar());
    }

    public static void Execute(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + File + ";Mode=ReadWrite");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}

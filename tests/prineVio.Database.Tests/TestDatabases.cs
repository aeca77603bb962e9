/*
 * Reads the local test servers' connection strings from the environment and offers two helpers:
 * one edits a single connection-string keyword, and one runs SQL text without reading results.
 */
using System.Data.Common;

namespace prineVio.Database.Tests;

/// <summary>The local servers that tests/run starts; their connection strings come from the environment.</summary>
internal static class TestDatabases
{
    /// <summary>
    /// Any type other than "postgres" reads the MySQL variable. An unset variable throws instead of
    /// returning null.
    /// </summary>
    public static string Get(string dbType) => Environment.GetEnvironmentVariable(
            dbType == "postgres" ? "PRINEVIO_TEST_PG" : "PRINEVIO_TEST_MYSQL")
        ?? throw new InvalidOperationException("Run the tests through tests/run, which starts the databases.");

    public static string With(string connectionString, string keyword, object value)
    {
        // The builder re-serialises the string, so the returned text may differ in form from the
        // input even for keys left unchanged.
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        builder[keyword] = value;
        return builder.ConnectionString;
    }

    public static async Task ExecuteAsync(DbConnection connection, string sql)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        // Any affected-row count is discarded. The tests rely on this to send several
        // semicolon-separated statements in one text.
        await cmd.ExecuteNonQueryAsync();
    }
}

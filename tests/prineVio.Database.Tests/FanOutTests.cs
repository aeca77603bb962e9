using System.Collections.Concurrent;
using prineVio.Contracts;
using Stubs.SqlServer;
using Xunit;

namespace prineVio.Database.Tests;

// The fan-out runs on SQL Server only, so it runs here on the SQL Server stand-in.
public class FanOutTests
{
    /// <summary>
    /// The database list yields sales, stock and archive. The count query returns 12 on sales,
    /// error 229 on stock and error 1222 on archive. The last rule matches only the fully bracketed
    /// three-part query on sales.
    /// </summary>
    private const string FixtureJson = """
        { "rules": [
          { "sql": "FROM\\s+sys\\.databases", "results": [ { "columns": [ "name nvarchar" ], "rows": [ [ "sales" ], [ "stock" ], [ "archive" ] ] } ] },
          { "sql": "^SELECT COUNT", "database": "sales", "results": [ { "columns": [ "n int" ], "rows": [ [ 12 ] ] } ] },
          { "sql": "^SELECT COUNT", "database": "stock", "error": { "number": 229, "class": 14, "message": "The SELECT permission was denied on the object 'orders'." } },
          { "sql": "^SELECT COUNT", "database": "archive", "error": { "number": 1222, "class": 16, "message": "Lock request time out period exceeded." } },
          { "sql": "^SELECT \\* FROM \\[sales\\]\\.\\[dbo\\]\\.\\[orders\\]$", "database": "sales", "results": [ { "columns": [ "n int" ], "rows": [ [ 5 ] ] } ] } ] }
        """;

    [Fact]
    public async Task Each_database_runs_in_its_own_scope_and_failures_keep_their_kind()
    {
        using var server = SqlServerStandIn.Start(Fixture.Parse(FixtureJson));
        var rows = new ConcurrentDictionary<string, int>();
        var failures = new ConcurrentDictionary<string, CollectionFailureKind>();
        // Callbacks may run at the same time for different databases, hence the concurrent
        // dictionaries. Each database keeps its last value read.
        async Task Read(string db, System.Data.Common.DbDataReader reader, CancellationToken ct)
        {
            while (await reader.ReadAsync(ct)) rows[db] = reader.GetInt32(0);
        }
        Task Failed(string db, Exception ex)
        {
            failures[db] = DbErrorClassifier.Classify(ex);
            return Task.CompletedTask;
        }

        await PerContainerExecutor.RunAsync("sqlserver", server.ConnectionString, "SELECT COUNT(*) FROM dbo.orders", Read, onDatabaseFailed: Failed);

        Assert.Equal(12, rows["sales"]);
        // Exactly two failures: stock and archive fail, while sales succeeds with 12.
        Assert.Equal(2, failures.Count);
        Assert.Equal(CollectionFailureKind.PermissionDenied, failures["stock"]);
        Assert.Equal(CollectionFailureKind.LockContention, failures["archive"]);

        // Cleared so the single row checked below comes only from the scoped run.
        rows.Clear();
        await PerContainerExecutor.RunAsync("sqlserver", server.ConnectionString, "SELECT COUNT(*) FROM dbo.orders", Read,
            onDatabaseFailed: Failed, onlyContainers: ["sales"], scopedTableName: "dbo.orders");
        // A result of 5 rather than 12 shows the statement reached the server as the bracketed
        // [sales].[dbo].[orders] text. The plain count rule would have answered 12.
        Assert.Equal(5, Assert.Single(rows).Value);
    }
}

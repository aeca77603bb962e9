/*
 * Checks that database failures are sorted into the right failure kind, using real errors from a
 * local PostgreSQL server and SQL Server message text. Each PostgreSQL case provokes one failure
 * on a live connection: a held table lock, a statement timeout, a refused select, or a failed
 * open. It then checks that the classifier and the matching helper recognise the exception. The
 * SQL Server cases pass bare message strings, and the same strings wrapped as inner exceptions, to
 * show that classification reads the text.
 */
using prineVio.Contracts;
using Xunit;

namespace prineVio.Database.Tests;

public class ErrorClassificationTests
{
    /// <summary>
    /// Opens its own connection and requires the action to throw. The connection is disposed after
    /// the exception is captured, so no session outlives a case.
    /// </summary>
    private static async Task<Exception> FailureOf(Func<System.Data.Common.DbConnection, Task> action)
    {
        await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("postgres", TestDatabases.Get("postgres"));
        return await Assert.ThrowsAnyAsync<Exception>(() => action(conn));
    }

    [Fact]
    public async Task A_lock_held_by_another_session_is_lock_contention()
    {
        // A second session holds the lock. The explicit BEGIN keeps its transaction open, so the
        // exclusive lock stays until this connection is disposed at the end of the test.
        await using var holder = await DatabaseConnectionFactory.CreateAndOpenAsync("postgres", TestDatabases.Get("postgres"));
        await TestDatabases.ExecuteAsync(holder, "CREATE TABLE IF NOT EXISTS db_locked (id INT)");
        await TestDatabases.ExecuteAsync(holder, "BEGIN; LOCK TABLE db_locked IN ACCESS EXCLUSIVE MODE");

        // With lock_timeout at 100 ms, the blocked select fails quickly instead of waiting on the
        // holder forever.
        var error = await FailureOf(c => TestDatabases.ExecuteAsync(c, "SET lock_timeout = 100; SELECT * FROM db_locked"));

        Assert.Equal(CollectionFailureKind.LockContention, DbErrorClassifier.Classify(error));
        Assert.True(LockTimeoutError.IsLockTimeout(error));
    }

    [Fact]
    public async Task A_statement_timeout_is_a_timeout()
    {
        // The 100 ms statement limit cancels the 3-second sleep, so the failure is a timeout
        // rather than a completed query.
        var error = await FailureOf(c => TestDatabases.ExecuteAsync(c, "SET statement_timeout = 100; SELECT pg_sleep(3)"));

        Assert.Equal(CollectionFailureKind.Timeout, DbErrorClassifier.Classify(error));
        Assert.True(QueryTimeoutError.IsTimeout(error));
    }

    [Fact]
    public async Task A_refused_select_is_a_permission_failure()
    {
        var error = await FailureOf(async c =>
        {
            await TestDatabases.ExecuteAsync(c, "CREATE TABLE IF NOT EXISTS db_private (id INT)");
            // Swallowing duplicate_object lets this role creation run again on a server where an
            // earlier run already made the role.
            await TestDatabases.ExecuteAsync(c, "DO $$ BEGIN CREATE ROLE db_no_access; EXCEPTION WHEN duplicate_object THEN NULL; END $$");
            // The role has been granted nothing, so after SET ROLE the select on the table is
            // refused.
            await TestDatabases.ExecuteAsync(c, "SET ROLE db_no_access; SELECT * FROM db_private");
        });

        Assert.Equal(CollectionFailureKind.InsufficientPermission, DbErrorClassifier.Classify(error));
        Assert.True(PermissionDeniedError.IsPermissionDenied(error));
        // The connection opened, so a refused select must not be reported as an open failure.
        Assert.False(DatabaseConnectionOpenErrors.TryBuildOpenFailure(error, TestDatabases.Get("postgres"), "postgres", out _));
    }

    [Theory]
    [InlineData("Port", 1)]
    [InlineData("Password", "not-the-password")]
    [InlineData("Host", "no-such-host.invalid")]
    public async Task An_unreachable_server_or_refused_login_is_an_open_failure_that_keeps_the_password_out(string keyword, object value)
    {
        // Each case changes one keyword: port 1, a wrong password, or a host under the reserved
        // .invalid domain, which never resolves.
        var cs = TestDatabases.With(TestDatabases.Get("postgres"), keyword, value);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => DatabaseConnectionFactory.CreateAndOpenAsync("postgres", cs));

        Assert.Equal(CollectionFailureKind.ProviderDown, DbErrorClassifier.Classify(error));
        // The label passed here is "sales", not the real database name, so the message is shown to
        // use the caller's label.
        Assert.True(DatabaseConnectionOpenErrors.TryBuildOpenFailure(error, cs, "sales", out var openFailure));
        Assert.Contains($"'{new System.Data.Common.DbConnectionStringBuilder { ConnectionString = cs }["Host"]}'", openFailure.Message);
        Assert.Contains("'sales'", openFailure.Message);
        Assert.DoesNotContain("prinevio", openFailure.Message);
        // The open failure wraps the original exception as it is, so callers can still reach the
        // driver's error.
        Assert.Same(error, openFailure.InnerException);
    }

    [Theory]
    [InlineData("Lock request time out period exceeded.", CollectionFailureKind.LockContention)]
    [InlineData("Execution Timeout Expired.  The timeout period elapsed prior to completion of the operation or the server is not responding.", CollectionFailureKind.Timeout)]
    [InlineData("The SELECT permission was denied on the object 'jobs', database 'msdb', schema 'dbo'.", CollectionFailureKind.PermissionDenied)]
    [InlineData("A network-related or instance-specific error occurred while establishing a connection to SQL Server.", CollectionFailureKind.ProviderDown)]
    [InlineData("Invalid column name 'x'.", CollectionFailureKind.None)]
    public void Sql_server_messages_classify_by_their_text(string message, CollectionFailureKind expected)
    {
        Assert.Equal(expected, DbErrorClassifier.Classify(message));
        // The outer message "wrapped" classifies as nothing, so the expected kind can only come
        // from the inner exception's text.
        Assert.Equal(expected, DbErrorClassifier.Classify(new InvalidOperationException("wrapped", new Exception(message))));
    }
}

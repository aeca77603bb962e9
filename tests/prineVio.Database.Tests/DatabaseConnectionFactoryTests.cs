/*
 * Runs the static connection factory against real Postgres and MariaDB/MySQL servers whose
 * connection strings come from TestDatabases. One test opens a connection, sets up a table, and
 * then probes, tests and queries through the factory. Further tests cover a failed login, the
 * per-engine table SELECT builder, and the privilege probe's unsupported path on Postgres.
 */
using Xunit;

namespace prineVio.Database.Tests;

public class DatabaseConnectionFactoryTests
{
    [Theory]
    [InlineData("postgres")]
    [InlineData("mariadb")]
    public async Task Probes_tests_and_queries_a_real_server(string dbType)
    {
        // Normalize maps the engine name to the key TestDatabases uses, so the alias mariadb finds
        // its connection string.
        var cs = TestDatabases.Get(DatabaseConnectionFactory.Normalize(dbType));
        await using (var conn = await DatabaseConnectionFactory.CreateAndOpenAsync(dbType, cs))
        {
            // The table is dropped first so a rerun against the same server starts from an empty
            // table; the block closes this connection before the factory calls open their own.
            await TestDatabases.ExecuteAsync(conn, "DROP TABLE IF EXISTS db_factory_items");
            await TestDatabases.ExecuteAsync(conn, "CREATE TABLE db_factory_items (id INT, name VARCHAR(20))");
            await TestDatabases.ExecuteAsync(conn, "INSERT INTO db_factory_items VALUES (1, 'alpha'), (2, 'beta')");
        }

        var probe = await DatabaseConnectionFactory.ProbeAsync(dbType, cs);
        Assert.True(probe.Ok, probe.ErrorMessage);
        Assert.False(string.IsNullOrEmpty(probe.ServerVersion));
        Assert.True(await DatabaseConnectionFactory.TestConnectionAsync(dbType, cs));

        // ExecuteQueryAsync returns a DataTable; ORDER BY id sets the row order the assertion
        // relies on.
        var table = await DatabaseConnectionFactory.ExecuteQueryAsync(dbType, cs, "SELECT id, name FROM db_factory_items ORDER BY id");
        Assert.Equal(["alpha", "beta"], table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["name"]));
    }

    [Theory]
    [InlineData("postgres")]
    [InlineData("mysql")]
    public async Task A_wrong_password_gives_a_failed_probe(string dbType)
    {
        // With replaces only the Password key in the working connection string, so the login is
        // the only thing that fails.
        var cs = TestDatabases.With(TestDatabases.Get(dbType), "Password", "not-the-password");

        var probe = await DatabaseConnectionFactory.ProbeAsync(dbType, cs);

        // A failed probe reports Ok false with an error message, and TestConnectionAsync returns
        // false rather than throwing.
        Assert.False(probe.Ok);
        Assert.False(string.IsNullOrEmpty(probe.ErrorMessage));
        Assert.False(await DatabaseConnectionFactory.TestConnectionAsync(dbType, cs));
    }

    [Fact]
    public async Task A_table_select_built_for_one_table_runs()
    {
        var cs = TestDatabases.Get("postgres");
        await using (var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("postgres", cs))
        {
            await TestDatabases.ExecuteAsync(conn, "DROP TABLE IF EXISTS public.\"db_Scoped\"; CREATE TABLE public.\"db_Scoped\" (id INT); INSERT INTO public.\"db_Scoped\" VALUES (7)");
        }

        // BuildTableSelect takes the engine, a schema-qualified name and a database; the query it
        // builds finds the quoted mixed-case table and reads back 7.
        var sql = DriverSql.BuildTableSelect("postgres", "public.db_Scoped", "postgres");
        var table = await DatabaseConnectionFactory.ExecuteQueryAsync("postgres", cs, sql);

        Assert.Equal(7, table.Rows[0]["id"]);
        // For sqlserver, each name part goes into brackets with the database as a prefix, and a ]
        // inside a name is doubled.
        Assert.Equal("SELECT * FROM [Sales].[dbo].[Order]]s]", DriverSql.BuildTableSelect("sqlserver", "dbo.Order]s", "Sales"));
    }

    [Fact]
    public async Task The_privilege_probe_on_postgres_takes_the_unsupported_path()
    {
        await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("postgres", TestDatabases.Get("postgres"));

        // The engine is passed as postgresql; the probe reports postgres and marks itself
        // unsupported.
        var probe = await PrivilegeProbe.RunAsync("postgresql", conn);

        Assert.True(probe.ProbeUnsupported);
        Assert.Equal("postgres", probe.Engine);
        var required = new prineVio.Contracts.RequiredPrivilege { Scope = "server", Type = "role", AcceptedNames = ["sysadmin"] };
        // With the probe unsupported, Satisfies returns true and lists nothing missing, even for a
        // sysadmin requirement.
        Assert.True(probe.Satisfies([required], out var missing));
        Assert.Empty(missing);
    }
}

using Microsoft.Data.SqlClient;
using prineVio.Contracts;
using Stubs.SqlServer;
using Xunit;

namespace prineVio.Database.Tests;

// The SQL Server grant probe and the procedure look-ups of safe mode run on the SQL Server stand-in.
public class SqlServerProbeTests
{
    /// <summary>
    /// The login holds VIEW SERVER STATE but not ALTER TRACE. It is in processadmin but not
    /// sysadmin, and in msdb it has SQLAgentReaderRole but not db_datareader. Any procedure name
    /// without its own rule falls to the final rule and gets a null definition.
    /// </summary>
    private const string FixtureJson = """
        { "rules": [
          { "sql": "SERVERPROPERTY\\('EngineEdition'\\)", "results": [ { "columns": [ " int" ], "rows": [ [ 3 ] ] } ] },
          { "sql": "fn_my_permissions\\(NULL, 'SERVER'\\)", "results": [ { "columns": [ "permission_name nvarchar" ], "rows": [ [ "CONNECT SQL" ], [ "VIEW SERVER STATE" ] ] } ] },
          { "sql": "IS_SRVROLEMEMBER\\('sysadmin'\\)", "results": [ { "columns": [ "RoleName nvarchar", "Scope nvarchar", "IsMember int" ],
            "rows": [ [ "sysadmin", "server", 0 ], [ "processadmin", "server", 1 ], [ "public", "server", 1 ] ] } ] },
          { "sql": "HAS_DBACCESS\\('msdb'\\)", "results": [ { "columns": [ "HasAccess int" ], "rows": [ [ 1 ] ] },
            { "columns": [ "RoleName nvarchar", "IsMember int" ], "rows": [ [ "SQLAgentReaderRole", 1 ], [ "db_datareader", 0 ], [ "db_owner", 0 ] ] } ] },
          { "sql": "OBJECT_DEFINITION", "params": { "@procName": "dbo.ReadOrders" }, "results": [ { "columns": [ " nvarchar" ],
            "rows": [ [ "CREATE PROCEDURE dbo.ReadOrders AS SELECT id FROM dbo.Orders; EXEC dbo.ReadLines;" ] ] } ] },
          { "sql": "OBJECT_DEFINITION", "params": { "@procName": "dbo.ReadLines" }, "results": [ { "columns": [ " nvarchar" ], "rows": [ [ "CREATE PROCEDURE dbo.ReadLines AS SELECT id FROM dbo.Lines;" ] ] } ] },
          { "sql": "OBJECT_DEFINITION", "params": { "@procName": "dbo.Archive" }, "results": [ { "columns": [ " nvarchar" ], "rows": [ [ "CREATE PROCEDURE dbo.Archive AS EXEC dbo.Purge;" ] ] } ] },
          { "sql": "OBJECT_DEFINITION", "params": { "@procName": "dbo.Purge" }, "results": [ { "columns": [ " nvarchar" ], "rows": [ [ "CREATE PROCEDURE dbo.Purge AS DELETE FROM dbo.Orders;" ] ] } ] },
          { "sql": "OBJECT_DEFINITION", "results": [ { "columns": [ " nvarchar" ], "rows": [ [ null ] ] } ] } ] }
        """;

    /// <summary>
    /// Builds a requirement that a single grant name satisfies, for the sqlserver engine.
    /// </summary>
    private static RequiredPrivilege Grant(string scope, string type, string name, string? database = null)
        => new() { Engine = "sqlserver", Scope = scope, Type = type, Database = database, AcceptedNames = [name] };

    [Fact]
    public async Task The_grant_probe_reports_what_the_login_lacks()
    {
        using var server = SqlServerStandIn.Start(Fixture.Parse(FixtureJson));
        await using var connection = new SqlConnection(server.ConnectionString);
        await connection.OpenAsync();

        var probe = await PrivilegeProbe.RunAsync("mssql", connection);

        Assert.False(probe.ProbeUnsupported);
        RequiredPrivilege viewState = Grant("server", "permission", "VIEW SERVER STATE"), alterTrace = Grant("server", "permission", "ALTER TRACE"),
            processAdmin = Grant("server", "role", "processadmin"), agentReader = Grant("database", "role", "SQLAgentReaderRole", "msdb"),
            dataReader = Grant("database", "role", "db_datareader", "msdb");
        // Tracing the fixture: VIEW SERVER STATE is listed, processadmin and SQLAgentReaderRole
        // have IsMember 1, ALTER TRACE is absent, and db_datareader has 0. That leaves the two
        // below, in the order they were asked for.
        Assert.False(probe.Satisfies([viewState, alterTrace, processAdmin, agentReader, dataReader], out var missing));
        Assert.Equal([alterTrace, dataReader], missing);
    }

    [Fact]
    public async Task Safe_mode_follows_called_procedures_through_their_definitions()
    {
        using var server = SqlServerStandIn.Start(Fixture.Parse(FixtureJson));
        await using var connection = new SqlConnection(server.ConnectionString);
        await connection.OpenAsync();

        var read = await SqlSafetyAnalyzer.EvaluateAsync("SELECT 1; EXEC dbo.ReadOrders;", connection);
        // ReadOrders selects and calls ReadLines, which only selects, so both levels pass. The
        // reason is shown only if the check fails.
        Assert.True(read.IsSafe, read.Reason);

        var archive = await SqlSafetyAnalyzer.EvaluateAsync("EXEC dbo.Archive;", connection);
        Assert.False(archive.IsSafe);
        // Archive itself only calls Purge, so the unsafe verdict comes from Purge's DELETE one
        // level down, and the reason names the callee.
        Assert.Contains("'dbo.Purge' it calls changes data", archive.Reason);

        var unknown = await SqlSafetyAnalyzer.EvaluateAsync("EXEC dbo.Missing;", connection);
        // dbo.Missing reaches the catch-all rule, whose null definition leaves the call
        // unverifiable.
        Assert.Contains("can't be verified", unknown.Reason);
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Change;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using prineVio.Database;
using Stubs.SqlServer;
using Xunit;

namespace prineVio.Collector.Tests;

// The collector's SQL Server target, on the SQL Server stand-in's collector fixture, with the mssql
// connector scripts of the cloud stand-in's seed, run the way the collector's worker runs a target.
public class SqlServerTargetTests
{
    private static SqlServerStandIn StartInstance()
        => SqlServerStandIn.Start(Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", "collector-instance.json")));

    [Fact]
    public async Task A_sql_server_target_is_collected_per_database_and_its_grant_gap_and_denial_are_reported()
    {
        using var sql = StartInstance();
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        var scripts = seed["reference"]!["connector-scripts"].Deserialize<List<ConnectorScript>>(JsonOptions.Web)!;
        var target = new DatabaseTarget { Name = "sql03", Type = "mssql", ConnectionString = sql.ConnectionString };

        PrivilegeProbe probe;
        await using (var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", target.ConnectionString))
            probe = await PrivilegeProbe.RunAsync("mssql", conn);
        var payload = await new ConnectorScriptExecutor(TestEnv.Log<ConnectorScriptExecutor>()).ExecuteAsync(target, scripts, "agent", default, probe);

        string? Value(string key, string resource = "SQL03") => payload.Attributes
            .SingleOrDefault(a => a.Key == key && a.ResourceExternalId.EndsWith("/" + resource))?.Value;
        Assert.Equal("SQL03", Value("db.mssql.servername")); // the server's identity, read by the variant probe
        Assert.Equal("28672", Value("db.mssql.max_memory_mb"));
        Assert.Equal(("FULL", "SIMPLE"), (Value("db.mssql.database.recovery_model", "Sales"), Value("db.mssql.database.recovery_model", "Stock")));
        Assert.Null(Value("db.mssql.database.recovery_model", "Archive"));

        Assert.Contains("VIEW SERVER STATE", payload.PermissionGapSummary);
        Assert.DoesNotContain(payload.ScriptRuns, r => r.ScriptId == "mssql.cpu");
        Assert.True(payload.ScriptRuns.Single(r => r.ScriptId == "mssql.databases").PermissionDenied);
        Assert.Contains("mssql.databases", payload.PermissionBlockedScriptIds!);
    }

    [Fact]
    public async Task The_change_source_probe_reads_what_the_server_offers()
    {
        using var sql = StartInstance();

        var capabilities = await new ChangeSourceCapabilityProbe(TestEnv.Log<ChangeSourceCapabilityProbe>()).ProbeAsync(sql.ConnectionString);

        Assert.Null(capabilities.ProbeError);
        Assert.Equal(3, capabilities.EngineEdition);
        Assert.True(capabilities.HasExtendedEvents);
        Assert.Contains("errorlog_written", capabilities.AvailableEvents);
        Assert.True(capabilities.CanAlterEventSession);
        Assert.False(capabilities.CanRead("prinevio_changes")); // the session runs, but VIEW SERVER STATE is not held
        Assert.Equal("/var/opt/mssql/audit/", capabilities.AuditFilePathFor("prinevio_audit"));
        Assert.True(capabilities.AuditCovers("prinevio_audit", "DATABASE_CHANGE_GROUP"));
    }
}

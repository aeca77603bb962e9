/*
 * Drives the collector's SQL Server path against a scripted instance started from JSON fixture
 * files. One test probes privileges and runs the seed's connector scripts as the worker does, and
 * one reads the change-source capabilities. One launches the whole collector process against a
 * cloud endpoint and watches a captured change trigger a single re-collection. The last shows a
 * checkpoint whose file cannot be opened restarting the stream. The expected values come from the
 * fixtures and from seed.json, which sit beside the test binaries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;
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
    /// <summary>
    /// Each call starts a fresh instance from the collector-instance fixture, and the caller
    /// disposes it.
    /// </summary>
    private static SqlServerStandIn StartInstance()
        => SqlServerStandIn.Start(Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", "collector-instance.json")));

    [Fact]
    public async Task A_sql_server_target_is_collected_per_database_and_its_grant_gap_and_denial_are_reported()
    {
        using var sql = StartInstance();
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        // The connector scripts are taken from seed.json's reference section, using web JSON
        // options so camel-case property names bind.
        var scripts = seed["reference"]!["connector-scripts"].Deserialize<List<ConnectorScript>>(JsonOptions.Web)!;
        var target = new DatabaseTarget { Name = "sql03", Type = "mssql", ConnectionString = sql.ConnectionString };

        PrivilegeProbe probe;
        // The connection is closed right after the probe. The executor receives only the probe
        // result and the connection string held in target.
        await using (var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("mssql", target.ConnectionString))
            probe = await PrivilegeProbe.RunAsync("mssql", conn);
        var payload = await new ConnectorScriptExecutor(TestEnv.Log<ConnectorScriptExecutor>()).ExecuteAsync(target, scripts, "agent", default, probe);

        // This helper picks the one attribute whose resource id ends with "/" plus the resource
        // name. SingleOrDefault returns null when nothing matches, which the Archive check relies
        // on, and throws if two attributes match.
        string? Value(string key, string resource = "SQL03") => payload.Attributes
            .SingleOrDefault(a => a.Key == key && a.ResourceExternalId.EndsWith("/" + resource))?.Value;
        Assert.Equal("SQL03", Value("db.mssql.servername")); // the server's identity, read by the variant probe
        Assert.Equal("28672", Value("db.mssql.max_memory_mb"));
        Assert.Equal(("FULL", "SIMPLE"), (Value("db.mssql.database.recovery_model", "Sales"), Value("db.mssql.database.recovery_model", "Stock")));
        Assert.Null(Value("db.mssql.database.recovery_model", "Archive"));

        Assert.Contains("VIEW SERVER STATE", payload.PermissionGapSummary);
        // mssql.cpu leaves no run record at all. mssql.databases does run, but it is flagged as
        // denied and listed among the blocked script ids.
        Assert.DoesNotContain(payload.ScriptRuns, r => r.ScriptId == "mssql.cpu");
        Assert.True(payload.ScriptRuns.Single(r => r.ScriptId == "mssql.databases").PermissionDenied);
        Assert.Contains("mssql.databases", payload.PermissionBlockedScriptIds!);
    }

    [Fact]
    public async Task The_change_source_probe_reads_what_the_server_offers()
    {
        using var sql = StartInstance();

        // The probe is given only the connection string and opens its own connection.
        var capabilities = await new ChangeSourceCapabilityProbe(TestEnv.Log<ChangeSourceCapabilityProbe>()).ProbeAsync(sql.ConnectionString);

        Assert.Null(capabilities.ProbeError);
        Assert.Equal(3, capabilities.EngineEdition);
        Assert.True(capabilities.HasExtendedEvents);
        Assert.Contains("errorlog_written", capabilities.AvailableEvents);
        Assert.True(capabilities.CanAlterEventSession);
        Assert.False(capabilities.CanRead("prinevio_changes")); // the session runs, but VIEW SERVER STATE is not held
        // The audit file path is looked up by the audit's name.
        Assert.Equal("/var/opt/mssql/audit/", capabilities.AuditFilePathFor("prinevio_audit"));
        Assert.True(capabilities.AuditCovers("prinevio_audit", "DATABASE_CHANGE_GROUP"));
    }

    [Fact]
    public async Task A_change_read_from_the_event_session_re_collects_its_database_once_and_uploads_the_new_value()
    {
        using var sql = SqlServerStandIn.Start(Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", "collector-changes.json")));
        await using var cloud = await CloudStandIn.StartAsync();
        var dir = TestEnv.TempDir();
        // The settings file names a single mssql target, sql04, that points at the instance
        // started above.
        var settingsPath = CollectorProgramTests.WriteSettings(dir, cloud.Url, CloudStandIn.Key,
            [new { name = "sql04", type = "mssql", connectionString = sql.ConnectionString }]);
        var cacheDb = Path.Combine(dir, "data", "collector.db");
        // The cache database is created under data/collector.db in the same directory as the
        // settings. The folder must exist before a store can open the file.
        Directory.CreateDirectory(Path.GetDirectoryName(cacheDb)!);
        using (var store = new CollectorSettingsStore(cacheDb, TestEnv.Log<CollectorSettingsStore>()))
            store.Set(CollectorSettingKeys.IntervalSeconds, "1"); // a cycle a second: the event stream is read again and again
        // The databases were collected a moment ago, so the cycle leaves the relaxed script to its
        // reconciliation interval and only the change runs it.
        new ScriptRunStore(cacheDb, TestEnv.Log<ScriptRunStore>()).RecordEvaluations("sql04",
            new Dictionary<string, DateTime> { ["mssql.databases"] = DateTime.UtcNow });

        // Looks up the cloud's stored recovery model for one database by resource id and key. It
        // returns null while that database has never been uploaded.
        JsonObject? Recovery(CloudApi.CloudStore s, string db) => s.Tenant(CloudStandIn.Tenant).Attributes
            .GetValueOrDefault(($"mssql://SQL04/db.mssql.database/{db}", "db.mssql.database.recovery_model"));
        // Heartbeats are summed over every collector the cloud knows, so the count only grows
        // while the process runs.
        int Heartbeats() => cloud.Read(s => s.Collectors.Values.Sum(c => c.HeartbeatCount));
        DateTime? Updated(string db) => cloud.Read(s => (DateTime?)Recovery(s, db)?["lastUpdatedAtUtc"]);
        using var process = CollectorProgramTests.StartRun(settingsPath);
        DateTime? recollected = null;
        int heartbeats = 0;
        try
        {
            // Polls every 250 ms, up to 120 times (about 30 seconds), until Sales has been
            // uploaded or the process exits. It records the heartbeat count at that moment.
            for (var i = 0; i < 120 && recollected is null && !process.HasExited; i++, await Task.Delay(250))
                (recollected, heartbeats) = (Updated("Sales"), Heartbeats());
            // Then it waits for three more heartbeats, so at least three more cycles have read the
            // event stream before the asserts check that Sales was not uploaded again.
            for (var i = 0; i < 120 && Heartbeats() < heartbeats + 3 && !process.HasExited; i++)
                await Task.Delay(250);
        }
        finally
        {
            // The process is killed in finally so that a timeout or a thrown wait never leaves the
            // collector running.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }

        Assert.NotNull(recollected);
        Assert.True(Heartbeats() >= heartbeats + 3);
        Assert.Equal("SIMPLE", cloud.Read(s => (string?)Recovery(s, "Sales")?["value"]));
        Assert.Null(Updated("Stock")); // re-collected for the scoped database alone
        Assert.Equal(recollected, Updated("Sales")); // later cycles read past the event
        // The stored checkpoint is keyed by target name and by "xe:" plus the session name. It
        // records the file and the byte offset where reading stopped.
        Assert.Equal(new ChangeCheckpoint("/var/opt/mssql/log/Alvavan_Change_0_134100000000000000.xel", 5120),
            new ChangeCheckpointStore(cacheDb, TestEnv.Log<ChangeCheckpointStore>()).Get("sql04", "xe:Alvavan_Change"));
    }

    [Fact]
    public async Task A_checkpoint_whose_file_is_gone_restarts_the_stream_and_re_collects_the_change_driven_scripts_whole()
    {
        var changes = Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", "collector-changes.json"));
        // This extra rule, placed ahead of the fixture's own rules, makes a read from the
        // checkpoint's file fail with the error number and message shown.
        var gone = Fixture.Parse("""
            { "rules": [ { "sql": "fn_xe_file_target_read_file", "params": { "@initFile": "/var/opt/mssql/log/Alvavan_Change_0_1.xel" },
              "error": { "number": 25718, "message": "The file '/var/opt/mssql/log/Alvavan_Change_0_1.xel' cannot be opened." } } ] }
            """).Rules[0];
        using var sql = SqlServerStandIn.Start(new Fixture { ServerName = changes.ServerName, Version = changes.Version, Rules = [gone, .. changes.Rules] });
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        var scripts = seed["reference"]!["connector-scripts"].Deserialize<List<ConnectorScript>>(JsonOptions.Web)!;
        var target = new DatabaseTarget { Name = "sql04", Type = "mssql", ConnectionString = sql.ConnectionString };
        var cacheDb = Path.Combine(TestEnv.TempDir(), "collector.db");
        var checkpoints = new ChangeCheckpointStore(cacheDb, TestEnv.Log<ChangeCheckpointStore>());
        // The saved checkpoint points at that file, so the supervisor's first read hits the error.
        checkpoints.Save("sql04", "xe:Alvavan_Change", new ChangeCheckpoint("/var/opt/mssql/log/Alvavan_Change_0_1.xel", 4096));
        var supervisor = new ChangeStreamSupervisor(cacheDb, TestEnv.Loggers);

        Assert.Empty(await supervisor.ObserveAsync(target, scripts, default)); // a restarted stream earns no relaxation
        // The re-collection runs the change-driven scripts through a fresh executor. The single
        // entry it returns is the one target's payload.
        var recollected = await supervisor.RecollectAsync(scripts, null, new ConnectorScriptExecutor(TestEnv.Log<ConnectorScriptExecutor>()), "agent", null, 300, default);

        // After the failure the checkpoint is reset to Beginning rather than kept on the file that
        // is gone.
        Assert.Equal(ChangeCheckpoint.Beginning, checkpoints.Get("sql04", "xe:Alvavan_Change"));
        var (_, payload) = Assert.Single(recollected);
        // Both databases come back, so the re-collection covered every database instead of a
        // single scoped one. The slice keeps the text after the last '/' of each resource id.
        Assert.Equal(["Sales", "Stock"], payload.Attributes.Where(a => a.Key == "db.mssql.database.recovery_model")
            .Select(a => a.ResourceExternalId[(a.ResourceExternalId.LastIndexOf('/') + 1)..]).Order());
    }
}

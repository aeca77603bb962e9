using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;
using Xunit;

namespace prineVio.Collector.Tests;

public class CollectorProgramTests
{
    internal static string WriteSettings(string dir, string apiUrl, string apiKey, object[] targets)
    {
        var path = Path.Combine(dir, "collector.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            apiBaseUrl = apiUrl,
            apiKey,
            tenantGuid = CloudStandIn.Tenant,
            targets,
        }, JsonOptions.Web));
        return path;
    }

    /// <summary>Starts "prinevio-collector run" from the program's own build output
    /// (tests/&lt;project&gt;/bin/&lt;configuration&gt;/net10.0 mirrors it).</summary>
    internal static Process StartRun(string settingsPath)
    {
        // Both streams are redirected so that the child's console output is captured by this
        // process instead of mixing into the test runner's.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var configuration = output.Parent!.Name;
        // Goes up five directories from the test output to the repository root. Example: from
        // tests/<project>/bin/Debug/net10.0 it reaches the root, then builds
        // prineVio.Collector/bin/Debug/net10.0/prinevio-collector.dll.
        start.ArgumentList.Add(Path.Combine(output.Parent.Parent!.Parent!.Parent!.Parent!.FullName,
            "prineVio.Collector", "bin", configuration, "net10.0", "prinevio-collector.dll"));
        start.ArgumentList.Add("run");
        // The program takes its settings file from this environment variable, set only on the
        // child so the test process is untouched.
        start.Environment[CollectorSettings.PathVariable] = settingsPath;
        var process = Process.Start(start)!;
        // The console log is read away so that a full pipe never stalls the program.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static string ReadShared(string file)
    {
        // FileShare.ReadWrite lets the test read a log file that the running collector still holds
        // open for writing.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls at most 120 times, 500 ms apart, so it gives up after about a minute. It returns
        // quietly on timeout and leaves the assertions that follow to fail.
        for (var i = 0; i < 120 && !done(); i++) await Task.Delay(500);
    }

    [Fact]
    public async Task Run_registers_collects_the_postgres_target_and_the_stand_in_holds_its_real_values()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        var settingsPath = WriteSettings(TestEnv.TempDir(), cloud.Url, CloudStandIn.Key,
            [new { name = "collector-run-pg", type = "postgres", connectionString = TestEnv.Postgres }]);

        using var process = StartRun(settingsPath);
        string? held = null;
        try
        {
            // Stops early if the program exits, so a crash fails the assertions below instead of
            // waiting out the full minute.
            for (var i = 0; i < 120 && held is null && !process.HasExited; i++)
            {
                await Task.Delay(500);
                held = cloud.Read(s => s.Tenant(CloudStandIn.Tenant).Attributes
                    .FirstOrDefault(a => a.Key.Key == "db.postgres.server_version").Value?["value"]?.GetValue<string>());
            }
        }
        finally
        {
            // Killing the whole tree also ends any process the collector started.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }

        await using var pg = new NpgsqlConnection(TestEnv.Postgres);
        await pg.OpenAsync();
        await using var cmd = new NpgsqlCommand("SHOW server_version", pg);
        Assert.Equal((string)(await cmd.ExecuteScalarAsync())!, held);
        Assert.Single(cloud.Read(s => s.Collectors.Values.Where(c => c.Registration is not null).ToList()));
        Assert.True(cloud.Read(s => s.Tenant(CloudStandIn.Tenant).Resources.Values
            .Any(r => (string?)r["type"] == "db.postgres.database" && (string?)r["name"] == "postgres")));

        // The estate that the web services read lists the collected server, of a seeded type, among the tenant's roots.
        var server = cloud.Read(s => s.Tenant(CloudStandIn.Tenant).Resources.Values.Single(r => (string?)r["type"] == "db.postgres"));
        // The TenantGuid header picks the tenant whose estate the web API returns.
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Url) };
        http.DefaultRequestHeaders.Add("TenantGuid", CloudStandIn.Tenant);
        var roots = JsonNode.Parse(await http.GetStringAsync("/api/resources?unparentedOnly=true"))!["data"]!.AsArray();
        // The root must match the stored server by guid and name and must carry a resource type id
        // above zero.
        Assert.Contains(roots, r => (string?)r!["resourceGuid"] == (string?)server["resourceGuid"] && (string?)r["name"] == (string?)server["name"] && (int?)r["resourceTypeId"] > 0);
    }

    [Fact]
    public async Task Run_started_while_the_cloud_is_down_keeps_the_cycle_in_the_cache_then_registers_and_uploads_it()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var dir = TestEnv.TempDir();
        var settingsPath = WriteSettings(dir, url, CloudStandIn.Key, []);
        // A collector that ran before: its store (a short cycle) and its catalogue snapshot (the seed's scripts).
        var db = Path.Combine(dir, "data", "collector.db");
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        // An interval of 2 seconds makes the cycles follow each other quickly enough for the
        // polling below.
        using (var store = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            store.Set(CollectorSettingKeys.IntervalSeconds, "2");
        var reference = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!["reference"]!;
        // With this snapshot the collector has scripts and resource defaults to run with while the
        // cloud is unreachable.
        File.WriteAllText(Path.Combine(dir, "data", "catalogue-snapshot.json"), new JsonObject
        {
            ["scripts"] = reference["connector-scripts"]!.DeepClone(),
            ["resourceDefaults"] = reference["resource-defaults"]!.DeepClone(),
        }.ToJsonString());

        using var process = StartRun(settingsPath);
        try
        {
            // The first cycle ends with its upload refused: what it collected stays in the cache.
            var logs = Path.Combine(dir, "data", "logs");
            // The log line "stay pending" shows that a cycle ran and its upload failed. Only then
            // is the cloud started, so that data had to wait in the cache.
            await Until(() => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => ReadShared(f).Contains("stay pending")));
            await using var cloud = await CloudStandIn.StartAsync(url: url);
            // Any metric stamped before this moment was collected while the cloud was down, so
            // finding one shows the cached cycle was uploaded rather than only new cycles.
            var reachableFrom = DateTime.UtcNow;
            await Until(() => cloud.Read(s => s.Collectors.Values.Any(c =>
                c.Registration is not null && (int?)c.LastHeartbeat?["pendingUploadRows"] == 0)));

            Assert.Equal(0, cloud.Read(s => (int?)s.Collectors.Values.Single().LastHeartbeat?["pendingUploadRows"]));
            Assert.NotNull(cloud.Read(s => s.Collectors.Values.Single().Registration));
            Assert.Contains(cloud.Read(s => s.Tenant(CloudStandIn.Tenant).Metrics.ToList()),
                m => (DateTime)m["timestampUtc"]! < reachableFrom);
        }
        finally
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Run_on_a_cache_damaged_past_its_first_pages_sets_it_aside_and_a_later_cycle_uploads()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        var dir = TestEnv.TempDir();
        var settingsPath = WriteSettings(dir, cloud.Url, CloudStandIn.Key,
            [new { name = "collector-damaged-pg", type = "postgres", connectionString = TestEnv.Postgres }]);
        var db = Path.Combine(dir, "data", "collector.db");
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        // A 60-second interval keeps the first run to a single cycle before the kill.
        using (var store = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            store.Set(CollectorSettingKeys.IntervalSeconds, "60");

        // One cycle fills the cache; the program then waits for its next cycle and is stopped.
        using (var first = StartRun(settingsPath))
        {
            // A heartbeat reporting zero pending rows means that cycle's upload has finished, so
            // the cache holds data when the process is stopped.
            await Until(() => cloud.Read(s => s.Collectors.Values.Any(c => (int?)c.LastHeartbeat?["pendingUploadRows"] == 0)));
            first.Kill(entireProcessTree: true);
            await first.WaitForExitAsync();
        }
        // The second run should cycle every 2 seconds, so the stored interval is changed before
        // the file is damaged.
        using (var store = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            store.Set(CollectorSettingKeys.IntervalSeconds, "2");
        var bytes = File.ReadAllBytes(db);
        // Flips bits in every seventh byte from the middle of the file to its end and leaves the
        // first half intact. Example: in an 8192-byte file, bytes 4096, 4103, 4110 and so on are
        // changed.
        for (var i = bytes.Length / 2; i < bytes.Length; i += 7) bytes[i] ^= 0x5A;
        File.WriteAllBytes(db, bytes);

        using var process = StartRun(settingsPath);
        try
        {
            // The damaged database is expected to be renamed to a collector.db.corrupt-* file
            // beside it.
            await Until(() => Directory.GetFiles(Path.GetDirectoryName(db)!, "collector.db.corrupt-*").Length > 0);
            var setAside = DateTime.UtcNow;
            // Waiting ends early if the program exits, and the next assertion then reports that
            // exit as the failure.
            await Until(() => process.HasExited || cloud.Read(s => s.Tenant(CloudStandIn.Tenant).Metrics.Any(m => (DateTime)m["timestampUtc"]! > setAside)));

            Assert.False(process.HasExited);
            // Only one damaged file is set aside, so the fresh cache that replaces it is not set
            // aside again on later cycles.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(db)!, "collector.db.corrupt-*"));
            Assert.Contains(cloud.Read(s => s.Tenant(CloudStandIn.Tenant).Metrics.ToList()), m => (DateTime)m["timestampUtc"]! > setAside);
        }
        finally
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Setup_stores_the_pairing_registers_and_then_installs_the_service()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        var dir = TestEnv.TempDir();
        // The settings start with an empty API key, so the key can only come from setup's pairing
        // token. The variable is cleared right after loading so it does not reach other tests.
        Environment.SetEnvironmentVariable(CollectorSettings.PathVariable, WriteSettings(dir, cloud.Url, "", []));
        var settings = CollectorSettings.Load();
        Environment.SetEnvironmentVariable(CollectorSettings.PathVariable, null);

        string? installed = null;
        // The installer callback records the executable it is given and reports success instead of
        // installing anything. RunAsync must return true.
        Assert.True(await SetupCommand.RunAsync(settings, CloudStandIn.Key, TestEnv.Loggers, exe => { installed = exe; return true; }, () => true));

        // The extension is dropped before comparing, so the check holds whether or not the
        // executable name ends in .exe.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "prinevio-collector"), Path.ChangeExtension(installed, null));
        using var store = new CollectorSettingsStore(settings.CacheDbPath, TestEnv.Log<CollectorSettingsStore>());
        var central = settings.ResolveCentralTarget(store);
        Assert.Equal((cloud.Url, CloudStandIn.Key), (central.ApiBaseUrl, central.ApiKey));
        var agent = settings.ResolveAgentInstanceId(store);
        Assert.NotNull(cloud.Read(s => s.Collectors.GetValueOrDefault(agent)?.Registration));
    }

    [Fact]
    public async Task Setup_with_a_token_the_cloud_refuses_stores_and_installs_nothing()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        Environment.SetEnvironmentVariable(CollectorSettings.PathVariable, WriteSettings(TestEnv.TempDir(), cloud.Url, "", []));
        var settings = CollectorSettings.Load();
        Environment.SetEnvironmentVariable(CollectorSettings.PathVariable, null);

        var installed = false;
        // With a token the cloud does not accept, setup returns false and never calls the
        // installer.
        Assert.False(await SetupCommand.RunAsync(settings, "not-a-known-token", TestEnv.Loggers, _ => installed = true, () => true));
        Assert.False(installed);
        using var store = new CollectorSettingsStore(settings.CacheDbPath, TestEnv.Log<CollectorSettingsStore>());
        // No central targets are stored, so a refused pairing leaves the settings database as it
        // was.
        Assert.Null(store.Get(CollectorSettingKeys.CentralTargets));
    }
}

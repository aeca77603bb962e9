/*
 * Covers running host scripts through the local shell and the self-update path. HostScriptExecutor
 * turns a script's JSON output into attributes and metrics on the host's resource, and turns a
 * failing command into a failed run. The update tests check that an update offered at registration
 * is refused when the checksum given does not match. They also check that a pending update
 * recorded in UpdateStateStore is given three starts and then rolled back to the previous build.
 */
using System.Text.Json.Nodes;
using CloudApi;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Host;
using prineVio.Contracts;
using Xunit;

namespace prineVio.Collector.Tests;

public class HostAndUpdateTests
{
    /// <summary>
    /// Builds an active ssh-type script that runs on host.linux, with a mapping that gives no
    /// resource level.
    /// </summary>
    private static ConnectorScript Shell(string id, string command, params AttributeMapping[] attributes) => new()
    {
        ScriptId = id, ConnectorTypeName = "ssh", IsActive = true, ExecutionResourceType = "host.linux", Script = command,
        ResultMapping = new ScriptResultMapping { Attributes = [.. attributes] },
    };

    [Fact]
    public async Task Host_scripts_run_through_the_local_shell_and_their_json_becomes_the_payload()
    {
        var host = new HostTarget { Name = "box", HostExternalId = "host://box", OsFamily = HostOsFamily.Linux, Transport = HostTransport.LocalShell };
        ConnectorScript[] scripts =
        [
            Shell("host.ok", """printf '{"kernel":"%s","load":%s}' "$(echo 6.1.0)" 0.25""",
                new AttributeMapping { Column = "kernel", AttributePath = "host.linux.kernel", AttributeTypeId = 1 },
                new AttributeMapping { Column = "load", AttributePath = "host.linux.load", MetricTypeId = 2, MetricOnly = true }),
            Shell("host.fails", "echo broken >&2; exit 3"),
        ];

        var payload = await new HostScriptExecutor(TestEnv.Log<HostScriptExecutor>())
            .ExecuteAsync(host, scripts, new LocalShellTransport(), DateTime.UtcNow, CancellationToken.None);

        // Every row is attached to one resource, identified by the host's external id.
        Assert.Equal("host://box", payload.Resources.Single().ExternalId);
        Assert.Equal("6.1.0", payload.Attributes.Single(a => a.Key == "host.linux.kernel").Value);
        // The metric takes its name from the mapping's AttributePath.
        Assert.Equal(0.25, payload.Metrics.Single(m => m.Name == "host.linux.load").Value);
        var failed = payload.ScriptRuns.Single(r => r.ScriptId == "host.fails");
        Assert.True(failed.Failed);
        Assert.Contains("broken", failed.ErrorMessage);
    }

    [Fact]
    public async Task An_update_whose_checksum_does_not_match_is_refused()
    {
        var seedDir = TestEnv.TempDir();
        File.WriteAllText(Path.Combine(seedDir, "prinevio-collector"), "new build");
        await using var cloud = await CloudStandIn.StartAsync(
            seed => seed["collectorRelease"] = new JsonObject { ["version"] = "99.0.0", ["file"] = "prinevio-collector" }, seedDir);
        using var client = new CollectorRegistrationClient(cloud.Url, CloudStandIn.Key, CloudStandIn.Tenant, "agent-update", TestEnv.Log<CollectorRegistrationClient>());
        var offer = (await client.RegisterAsync(0))!;
        Assert.True(offer.UpdateAvailable);
        Assert.Equal(CloudStore.Sha256Of(Path.Combine(seedDir, "prinevio-collector")), offer.Checksum);

        var stateDir = TestEnv.TempDir();
        var updater = new SelfUpdateService(TestEnv.Log<SelfUpdateService>(), new UpdateStateStore(stateDir));
        // The checksum passed has the length of a SHA-256 hex string but differs from the offer's,
        // so the update must be refused.
        Assert.False(await updater.ApplyUpdateAsync(offer.DownloadUrl!, new string('0', 64), offer.LatestVersion));
        // A refused update leaves no staged .new file next to the program.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "prinevio-collector.new")));
    }

    [Fact]
    public async Task A_pending_update_proves_itself_for_three_starts_then_is_rolled_back()
    {
        var stateStore = new UpdateStateStore(TestEnv.TempDir());
        var current = Path.Combine(AppContext.BaseDirectory, "update-probe.txt");
        File.WriteAllText(current, "failed build");
        File.WriteAllText(current + ".old", "previous build");
        // RollbackTrusted is set and a .old copy sits beside the current file, so a rollback has
        // something to restore.
        stateStore.Save(new UpdateState { PendingVersion = "99.0.0", PreviousVersion = "1.0.0", RollbackTrusted = true });
        var updater = new SelfUpdateService(TestEnv.Log<SelfUpdateService>(), stateStore);

        // Each call stands for one start of the program. The first three let the pending version
        // keep running.
        for (var start = 1; start <= 3; start++)
            Assert.Equal(UpdateRecoveryOutcome.Continue, await updater.RecoverPendingUpdateAsync());
        // On the fourth start the pending version has not proven itself, so the previous build is
        // put back.
        Assert.Equal(UpdateRecoveryOutcome.RolledBack, await updater.RecoverPendingUpdateAsync());

        Assert.Equal("previous build", File.ReadAllText(current));
        Assert.True(updater.IsFailedVersion("99.0.0"));
        // After the rollback nothing is pending, so a further start reports None and 99.0.0 stays
        // marked as failed.
        Assert.Equal(UpdateRecoveryOutcome.None, await updater.RecoverPendingUpdateAsync());
        // The probe file is written into the build output, so it is removed at the end.
        File.Delete(current);
    }
}

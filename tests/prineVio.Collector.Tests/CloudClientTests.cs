using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Logging;
using Xunit;

namespace prineVio.Collector.Tests;

public class CloudClientTests
{
    private static CollectorRegistrationClient Client(string url, string key, string agent = "agent-1",
        string? tenant = CloudStandIn.Tenant, DynamicLogLevelSwitch? levelSwitch = null)
        => new(url, key, tenant, agent, TestEnv.Log<CollectorRegistrationClient>(), logLevelSwitch: levelSwitch);

    [Fact]
    public async Task Heartbeat_outcomes_drive_the_dormancy_state_in_and_out()
    {
        // The seed asks for Debug logging, so the first authorized heartbeat should move the
        // switch from Information to Debug.
        await using var cloud = await CloudStandIn.StartAsync(seed => seed["collectorLogLevel"] = "Debug");
        var levelSwitch = new DynamicLogLevelSwitch(LogLevel.Information);
        using var good = Client(cloud.Url, CloudStandIn.Key, levelSwitch: levelSwitch);
        using var badKey = Client(cloud.Url, "revoked-key");
        using var otherTenant = Client(cloud.Url, CloudStandIn.Key, tenant: Guid.NewGuid().ToString());
        using var unreachable = Client("http://127.0.0.1:9", CloudStandIn.Key);
        var dormancy = new AuthDormancyState();

        var (response, outcome) = await good.HeartbeatAsync();
        Assert.Equal(HeartbeatAuthOutcome.Authorized, outcome);
        Assert.Null(response!.Action);
        Assert.Equal(LogLevel.Debug, levelSwitch.MinLevel);
        Assert.Equal(AuthDormancyTransition.None, dormancy.RecordHeartbeat(outcome));

        Assert.Equal(HeartbeatAuthOutcome.Unauthorized, (await badKey.HeartbeatAsync()).AuthOutcome);
        Assert.Equal(HeartbeatAuthOutcome.Unauthorized, (await otherTenant.HeartbeatAsync()).AuthOutcome);
        Assert.Equal(HeartbeatAuthOutcome.Transient, (await unreachable.HeartbeatAsync()).AuthOutcome);

        // The outcomes fed here are chosen by hand: two Unauthorized, a Transient between them and
        // a third Unauthorized. The Transient does not reset the run, since the third Unauthorized
        // still enters dormancy.
        Assert.Equal(AuthDormancyTransition.None, dormancy.RecordHeartbeat(HeartbeatAuthOutcome.Unauthorized));
        Assert.Equal(AuthDormancyTransition.None, dormancy.RecordHeartbeat(HeartbeatAuthOutcome.Unauthorized));
        Assert.Equal(AuthDormancyTransition.None, dormancy.RecordHeartbeat(HeartbeatAuthOutcome.Transient));
        Assert.Equal(AuthDormancyTransition.EnteredDormant, dormancy.RecordHeartbeat(HeartbeatAuthOutcome.Unauthorized));
        // Once dormant, more Unauthorized outcomes report no new transition; only an Authorized
        // heartbeat leaves.
        Assert.Equal(AuthDormancyTransition.None, dormancy.RecordHeartbeat(HeartbeatAuthOutcome.Unauthorized));
        Assert.True(dormancy.IsDormant);
        Assert.Equal(AuthDormancyTransition.ExitedDormant, dormancy.RecordHeartbeat(HeartbeatAuthOutcome.Authorized));
        Assert.False(dormancy.IsDormant);
    }

    [Fact]
    public async Task A_removed_collector_is_refused_on_registration_and_told_to_stop()
    {
        await using var cloud = await CloudStandIn.StartAsync(seed => seed["removedCollectors"] = new JsonArray("agent-removed"));
        using var client = Client(cloud.Url, CloudStandIn.Key, agent: "agent-removed");

        // The removed agent is refused at registration, yet its heartbeat still gets an answer,
        // and that answer carries the "stop" action.
        Assert.False((await client.RegisterAsync(1))!.Accepted);
        Assert.Equal("stop", (await client.HeartbeatAsync()).Response!.Action);
    }

    [Fact]
    public async Task Reference_data_merges_type_refresh_intervals_and_falls_back_to_its_snapshot()
    {
        // max_connections' attribute type is left out of the cloud's list: that column keeps no interval.
        await using var cloud = await CloudStandIn.StartAsync(seed =>
            seed["reference"]!["attribute-types"]!.AsArray().RemoveAll(t => (int?)t!["attributeTypeId"] == 3002));
        // The live client writes the snapshot path that the offline client later reads, so the
        // live block must run and be disposed first.
        var snapshot = Path.Combine(TestEnv.TempDir(), "catalogue.json");
        using (var live = new ApiRefDataClient(cloud.Url, CloudStandIn.Key, 10, 15, TestEnv.Log<ApiRefDataClient>(), snapshot))
        {
            Assert.True(await live.RefreshIfNeededAsync());
            var attributes = live.Scripts.Single(s => s.ScriptId == "pg.instance").ResultMapping!.Attributes;
            Assert.Equal(3600, attributes.Single(a => a.Column == "server_version").RefreshIntervalSeconds);
            Assert.Equal(60, attributes.Single(a => a.Column == "sessions").RefreshIntervalSeconds);
            Assert.Null(attributes.Single(a => a.Column == "max_connections").RefreshIntervalSeconds);
            Assert.NotEmpty(live.ResourceDefaults);
        }

        // Both clients share the snapshot path. This one cannot reach the cloud, so its refresh
        // reports false, yet scripts and resource defaults still come from what the live client
        // left there.
        using var offline = new ApiRefDataClient("http://127.0.0.1:9", CloudStandIn.Key, 2, 15, TestEnv.Log<ApiRefDataClient>(), snapshot);
        Assert.False(await offline.RefreshIfNeededAsync());
        Assert.Contains(offline.Scripts, s => s.ScriptId == "pg.instance");
        Assert.NotEmpty(offline.ResourceDefaults);
    }
}

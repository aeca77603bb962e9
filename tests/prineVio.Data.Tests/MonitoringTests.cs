/*
 * Exercises the alert, check, metric, log, guard and expiry-warning services against the seeded
 * API host. Each test calls StartAsync for a fresh host and service provider, resolves the service
 * it needs and asserts on what the seeded data returns. Tests that write (overrides, policies,
 * samples, approvals) read the effect back through the same service, and several undo the write
 * and check the state returns. Each test disposes its host with await using, so no state carries
 * from one test to the next.
 */
using prineVio.Core.Enums;
using prineVio.Core.Guard;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using static prineVio.Data.Tests.StandIn;

namespace prineVio.Data.Tests;

/// <summary>Alerts, checks, metrics, logs, guard and expiry warnings, each on the path its screen takes.</summary>
public class MonitoringTests
{
    [Fact]
    public async Task Alerts_list_by_state_count_and_take_an_override()
    {
        await using var api = await StartAsync();
        var alerts = api.Get<IAlertsService>();

        // Local helper that projects each listed alert to its resource name, so each state filter
        // can be compared as a plain string array; the null-forgiving operator assumes every
        // listed alert carries a name.
        async Task<string[]> Listed(AlertStateFilter state) => (await alerts.GetAlertsByStateAsync(state)).Items.Select(a => a.ResourceName!).ToArray();
        Assert.Equal(["sql-prod-01"], await Listed(AlertStateFilter.Firing));
        Assert.Equal(["sql-test-01"], await Listed(AlertStateFilter.NeverFired));
        Assert.Empty(await Listed(AlertStateFilter.Cleared));
        // Record equality compares all six positional counts at once, so a drift in any single
        // bucket fails here.
        Assert.Equal(new AlertStateCounts(1, 0, 1, 0, 0, 2), await alerts.GetStateCountsAsync());

        // An override on one resource disables that alert alone.
        Assert.True(await alerts.SetOverrideAsync(1, Resource(2), false, null));
        // Only sql-test-01, which is Resource(2), moves to Disabled, while sql-prod-01 keeps its
        // state; this is what shows the override applies per resource.
        Assert.Equal(["sql-test-01"], await Listed(AlertStateFilter.Disabled));
        Assert.Equal(1, (await alerts.GetStateCountsAsync()).Disabled);
        // The per-resource override is removed before the tenant-wide one is set, so the later
        // disabled count of 2 comes from the tenant-wide override alone.
        Assert.True(await alerts.RemoveOverrideAsync(1, Resource(2)));

        // A tenant-wide override disables the type everywhere; removing it brings it back.
        Assert.True(await alerts.SetOverrideAsync(1, null, false, 95));
        // The catalogue holds a single alert type, and it reports the tenant-wide override:
        // disabled, with the 95 passed as the last argument as its threshold.
        var catalogue = Assert.Single(await alerts.GetCatalogueWithOverridesAsync());
        Assert.False(catalogue.IsEnabled);
        Assert.Equal(95, catalogue.ThresholdOverride);
        // Both seeded resources now count as disabled, against 1 under the per-resource override.
        Assert.Equal(2, (await alerts.GetStateCountsAsync()).Disabled);
        Assert.True(await alerts.RemoveOverrideAsync(1, null));
        // A second removal finds nothing to remove and returns false rather than throwing.
        Assert.False(await alerts.RemoveOverrideAsync(1, null));
        // Once the override is gone, the catalogue entry reads as enabled again.
        Assert.True(Assert.Single(await alerts.GetCatalogueWithOverridesAsync()).IsEnabled);
    }

    [Fact]
    public async Task Checks_catalogue_summaries_overrides_and_run_now()
    {
        await using var api = await StartAsync();
        var checks = api.Get<IChecksService>();

        // The ! marks a possibly null result, so a missing check type fails the test at the
        // DisplayName read.
        var memory = await checks.GetCheckTypeAsync(102);
        Assert.Equal("Max server memory", memory!.DisplayName);
        // forceRefresh: true asks for a fresh read, so the seeded open event on check 102 is
        // counted.
        var summaries = await checks.GetCheckResultSummariesAsync(forceRefresh: true);
        Assert.Equal(1, summaries.Single(s => s.CheckType.CheckTypeId == 102).OpenEventCount);

        // The override is scoped to Resource(1); reading that resource's overrides returns exactly
        // this one, carrying the 70 warning value.
        Assert.True(await checks.SetOverrideAsync(102, true, 70, 90, false, null, Resource(1)));
        Assert.Equal(70, Assert.Single(await checks.GetResourceOverridesAsync(Resource(1))).WarningOverride);
        // Removing the override leaves the resource with none, so set and remove undo each other.
        Assert.True(await checks.RemoveOverrideAsync(102, Resource(1)));
        Assert.Empty(await checks.GetResourceOverridesAsync(Resource(1)));

        // RunCheckAsync gives nothing to assert on; its effect shows as a watermark for check 102
        // in a fresh watermark read.
        await checks.RunCheckAsync(Resource(1), 102);
        Assert.NotNull((await checks.GetWatermarksAsync(forceRefresh: true)).For(102));
    }

    [Fact]
    public async Task Metrics_read_raw_and_in_hourly_buckets_after_a_bulk_insert()
    {
        await using var api = await StartAsync();
        var metrics = api.Get<IMetricsService>();
        // The samples are pinned to 10:00 UTC two days ago, so all of them fall inside one whole
        // hour.
        var hour = DateTime.UtcNow.Date.AddDays(-2).AddHours(10);
        // Four samples 15 minutes apart, at 10:00, 10:15, 10:30 and 10:45, with values 10, 30, 20
        // and 40, for metric type 1 on Resource(2).
        var samples = new[] { 10m, 30m, 20m, 40m }
            .Select((v, i) => new MetricSamplePoint(Resource(2), 1, hour.AddMinutes(i * 15), v)).ToList();

        // The insert returns the number of rows written, one per sample.
        Assert.Equal(4, await metrics.BulkInsertSamplesAsync(samples));

        // Without a bucket size the series comes back raw and in time order, which is why the
        // values match the insert order 10, 30, 20, 40.
        var raw = await metrics.GetSeriesAsync(Resource(2), "sql-test-01", 1, hour, hour.AddHours(1));
        Assert.Equal("CPU %", raw!.MetricTypeName);
        Assert.Equal([10m, 30m, 20m, 40m], raw.DataPoints.Select(p => p.Value));

        // A 3600-second bucket over the one-hour window folds all four samples into a single
        // bucket, whose minimum and maximum are 10 and 40.
        var hourly = await metrics.GetSeriesAsync(Resource(2), "sql-test-01", 1, hour, hour.AddHours(1), bucketSeconds: 3600);
        var bucket = Assert.Single(hourly!.DataPoints);
        Assert.Equal((10m, 40m), (bucket.BucketMin, bucket.BucketMax));

        // Resource(1) over the last day has one metric, with latest value 93; the samples above
        // belong to Resource(2) and sit two days back, so they are not read here.
        var all = await metrics.GetMetricsForResourceAsync(Resource(1), from: DateTime.UtcNow.AddDays(-1));
        Assert.Equal(93m, Assert.Single(all!).LatestValue);
    }

    [Fact]
    public async Task Logs_read_a_resource_newest_first_from_a_severity()
    {
        await using var api = await StartAsync();
        var logs = api.Get<ILogsService>();

        // Severity 13 is the floor for the filter; the two matching bodies come back newest first.
        var warnings = await logs.GetLogsForResourceAsync(Resource(1), minSeverityNumber: 13);
        Assert.Equal(["Login failed for user 'report'.", "Memory pressure detected."], warnings!.Select(l => l.Body));
        // Given only a start time, the query spans all resources; within the last two hours a
        // single row matches, on sql-prod-01.
        var rows = await logs.QueryLogsAsync(from: DateTime.UtcNow.AddHours(-2));
        Assert.Equal("sql-prod-01", Assert.Single(rows!).ResourceName);
    }

    [Fact]
    public async Task Guard_categorises_connections_and_enforces_an_approved_plan()
    {
        await using var api = await StartAsync();
        var guard = api.Get<IGuardService>();
        // The guard screens read the catalogue the host loaded at start.
        await api.Get<prineVio.Contracts.ReferenceDataCache>().EnsureLoadedAsync();

        var servers = await guard.GetServersAsync();
        // Ordering by name keeps the assertion independent of API order; the first server by name
        // audits and the second does not.
        Assert.Equal([true, false], servers.OrderBy(s => s.Name).Select(s => s.AuditingEnabled));
        // Firewall rules are read for the servers just fetched, so the server list must be loaded
        // first; one rule comes back, tagged with its server's name.
        var firewall = Assert.Single(await guard.GetFirewallRulesAsync(servers));
        Assert.Equal(("192.0.2.1", "sql-prod-01"), (firewall.StartIpAddress, firewall.ServerName));

        var policies = await guard.GetPoliciesAsync();
        // Connections are categorised against the policies passed in, so a policy change is seen
        // only after GetPoliciesAsync is called again, as the saved policy further on shows.
        var connections = await guard.GetConnectionsAsync(policies);
        Assert.Equal(GuardCategory.Allowed, connections.Single(c => c.LoginName == "app_sales").Category);
        Assert.Equal(GuardCategory.Uncategorised, connections.Single(c => c.LoginName == "report").Category);

        // Before approval, the single plan is a change that needs approval, and its SQL carries
        // the login and application-name patterns from the seeded policy.
        var plan = Assert.Single(await guard.GetEnforcementPlanAsync());
        Assert.True(plan.IsChange && plan.NeedsApproval);
        Assert.Contains("ORIGINAL_LOGIN() LIKE N'app_%' AND APP_NAME() LIKE N'SalesApi'", plan.Sql);
        // Approval is keyed on the plan's desired hash: a hash that does not match is refused with
        // false, and the current DesiredHash is accepted.
        Assert.False(await guard.ApproveEnforcementAsync(plan.ResourceGuid, "stale"));
        Assert.True(await guard.ApproveEnforcementAsync(plan.ResourceGuid, plan.DesiredHash!));
        Assert.Equal("approved", Assert.Single(await guard.GetEnforcementAsync()).Status);
        // After approval, the enforcement row reads approved and a fresh plan has nothing left to
        // do, so its action is none.
        Assert.Equal("none", Assert.Single(await guard.GetEnforcementPlanAsync()).Action);

        // A new policy on Resource(1) with a Watch rule for the login report moves that login from
        // Uncategorised to Watched once connections are categorised again.
        var saved = await guard.SavePolicyAsync(new WebGuardPolicy { Name = "Watch reports", ResourceGuid = Resource(1),
            Rules = [new WebGuardRule { Action = GuardRuleAction.Watch, LoginName = "report" }] });
        Assert.Equal(GuardCategory.Watched, (await guard.GetConnectionsAsync(await guard.GetPoliciesAsync()))
            .Single(c => c.LoginName == "report").Category);
        // DeletePolicyAsync takes the policy guid assigned when the policy was saved.
        Assert.True(await guard.DeletePolicyAsync(saved!.PolicyGuid!.Value));
    }

    [Fact]
    public async Task Expiry_warnings_name_the_extinguisher_due_soon()
    {
        await using var api = await StartAsync();

        // Within a 30-day window exactly one resource is due soon.
        var warning = Assert.Single(await api.Get<IWarningsService>().GetWarningsAsync(dueSoonDays: 30));
        Assert.Equal(("Pit extinguisher", WarningState.DueSoon), (warning.ResourceName, warning.State));
        // The assertion accepts 19 or 20 days, leaving room for where the current time falls.
        Assert.InRange(warning.DaysRemaining!.Value, 19, 20);
    }
}

/*
 * Checks how guard policies sort a connection into a category and how single rule conditions
 * match. The first test mixes a disabled policy, a global policy and a server-scoped policy, then
 * asserts which category and policy name each connection gets. The second test checks wildcard
 * patterns, minute-of-day windows and per-rule day, address and application conditions. Every
 * connection comes from Conn, which stamps the same server guid and a fixed late-evening time, so
 * results never depend on the clock.
 */
using prineVio.Core.Guard;
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class GuardTests
{
    /// <summary>
    /// Created once per run, so only its identity matters: Conn stamps it on every connection so
    /// that onServer applies to all of them.
    /// </summary>
    private static readonly Guid Server = Guid.NewGuid();

    // A Tuesday, 23:30.
    private static WebGuardConnection Conn(string login, string app = "", string address = "10.0.0.5") => new()
    {
        ResourceGuid = Server, LoginName = login, ApplicationName = app, ClientAddress = address,
        LastSeenUtc = new DateTime(2026, 3, 3, 23, 30, 0, DateTimeKind.Utc),
    };

    [Fact]
    public void Server_policies_are_tried_before_global_ones_and_the_first_matching_rule_wins()
    {
        // Rules run in order: sa is blocked first, and the condition-free Allow then catches every
        // other login.
        var global = new WebGuardPolicy
        {
            Name = "global",
            Rules = [new WebGuardRule { Action = GuardRuleAction.Block, LoginName = "sa" }, new WebGuardRule { Action = GuardRuleAction.Allow }],
        };
        // "SA" still matches login "sa", so the login comparison ignores case; ApplicationUnset
        // limits the rule to connections with no application name.
        var onServer = new WebGuardPolicy
        {
            Name = "server",
            ResourceGuid = Server,
            Rules = [new WebGuardRule { Action = GuardRuleAction.Watch, LoginName = "SA", ApplicationUnset = true }],
        };
        // Disabled, with a catch-all Block; the last assertion shows it is skipped completely
        // rather than blocking.
        var disabled = new WebGuardPolicy { Name = "off", IsEnabled = false, Rules = [new WebGuardRule { Action = GuardRuleAction.Block }] };
        // The server policy comes last in the array yet wins, so scope decides the order of
        // evaluation, not array position.
        var policies = new[] { disabled, global, onServer };

        Assert.Equal((GuardCategory.Watched, "server"), GuardRuleEvaluator.Categorise(Conn("sa"), policies));
        // With an application set, the server rule no longer applies and the global sa Block takes
        // over.
        Assert.Equal((GuardCategory.Blocked, "global"), GuardRuleEvaluator.Categorise(Conn("sa", app: "SSMS"), policies));
        Assert.Equal((GuardCategory.Allowed, "global"), GuardRuleEvaluator.Categorise(Conn("app_user"), policies));
        Assert.Equal((GuardCategory.Uncategorised, (string?)null), GuardRuleEvaluator.Categorise(Conn("sa"), [disabled]));
    }

    [Fact]
    public void Rules_match_wildcards_weekdays_and_windows_that_wrap_midnight()
    {
        // The star matches any run of characters, case is ignored, and the pattern is anchored at
        // the start, so "xsvc_reports" fails.
        Assert.True(GuardRuleEvaluator.WildcardMatch("svc_*", "SVC_reports"));
        Assert.True(GuardRuleEvaluator.WildcardMatch("10.0.?.5", "10.0.0.5"));
        Assert.False(GuardRuleEvaluator.WildcardMatch("svc_*", "xsvc_reports"));
        // A dot is taken literally here, not as "any character".
        Assert.False(GuardRuleEvaluator.WildcardMatch("a.b", "axb"));

        var late = new DateTime(2026, 3, 3, 23, 30, 0);
        // Bounds are minutes of the day: 1320 is 22:00 and 360 is 06:00. Because start is after
        // end, the window wraps midnight, so 23:30 is inside and 11:30 is outside.
        Assert.True(GuardRuleEvaluator.InTimeWindow(late, 1320, 360));
        Assert.False(GuardRuleEvaluator.InTimeWindow(late.AddHours(-12), 1320, 360));
        Assert.False(GuardRuleEvaluator.InTimeWindow(late, 540, 1020));
        // With no bounds at all, every time is in the window; with only an end of 1410 (23:30),
        // 23:30 is not.
        Assert.True(GuardRuleEvaluator.InTimeWindow(late, null, null));
        Assert.False(GuardRuleEvaluator.InTimeWindow(late, null, 1410));

        // Day 2 matches the Tuesday in Conn, and "10.0.*" matches its client address.
        Assert.True(GuardRuleEvaluator.Matches(new WebGuardRule { MatchDays = [2], SourceAddress = "10.0.*" }, Conn("x")));
        Assert.False(GuardRuleEvaluator.Matches(new WebGuardRule { MatchDays = [6, 7] }, Conn("x")));
        Assert.False(GuardRuleEvaluator.Matches(new WebGuardRule { ApplicationName = "Excel*" }, Conn("x", app: "SSMS")));
    }
}

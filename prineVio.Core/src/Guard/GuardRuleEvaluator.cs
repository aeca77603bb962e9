/*
 * Sorts a web guard connection into a category by running it through the rules of the policies
 * that apply to it and mapping the first matching rule's action to a category. Matching itself is
 * passed to GuardConnectionClassifier after each rule is turned into a GuardRuleDto.
 */
using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Guard;

public static class GuardRuleEvaluator
{
    /// <summary>
    /// Categorises a connection against all enabled policies that apply to its resource.
    /// Resource-bound policies are tested before global policies (no resource binding).
    /// The first matching rule wins.
    /// </summary>
    public static (GuardCategory Category, string? PolicyName) Categorise(
        WebGuardConnection connection,
        IReadOnlyList<WebGuardPolicy> policies)
    {
        // OrderBy is a stable sort, so the caller's list order is kept within the resource-bound
        // policies and within the global ones.
        var ordered = policies
            .Where(p => p.IsEnabled && (p.ResourceGuid is null || p.ResourceGuid == connection.ResourceGuid))
            .OrderBy(p => p.ResourceGuid is null ? 1 : 0);

        foreach (var policy in ordered)
        {
            foreach (var rule in policy.Rules)
            {
                if (!Matches(rule, connection)) continue;
                // Any action other than Allow or Block, including an undefined value, gives
                // Watched.
                var category = rule.Action switch
                {
                    GuardRuleAction.Allow => GuardCategory.Allowed,
                    GuardRuleAction.Block => GuardCategory.Blocked,
                    _ => GuardCategory.Watched,
                };
                return (category, policy.Name);
            }
        }

        // This is also the result when the policy list is empty or no enabled policy applies to
        // the connection's resource.
        return (GuardCategory.Uncategorised, null);
    }

    public static bool Matches(WebGuardRule rule, WebGuardConnection c) =>
        GuardConnectionClassifier.Matches(
            ToDto(rule),
            c.LoginName,
            c.ApplicationName,
            c.ClientAddress,
            c.LastSeenUtc);

    public static bool InTimeWindow(DateTime when, int? after, int? before) =>
        GuardConnectionClassifier.InTimeWindow(when, after, before);

    public static bool WildcardMatch(string pattern, string value) =>
        GuardConnectionClassifier.WildcardMatch(pattern, value);

    /// <summary>
    /// Action is passed as its integer value, so the classifier has to use the same numbering as
    /// GuardRuleAction.
    /// </summary>
    static GuardRuleDto ToDto(WebGuardRule r) => new()
    {
        Action = (int)r.Action,
        LoginName = r.LoginName,
        ApplicationName = r.ApplicationName,
        ApplicationUnset = r.ApplicationUnset,
        SourceAddress = r.SourceAddress,
        MatchDays = r.MatchDays,
        AfterMinuteOfDay = r.AfterMinuteOfDay,
        BeforeMinuteOfDay = r.BeforeMinuteOfDay,
    };
}

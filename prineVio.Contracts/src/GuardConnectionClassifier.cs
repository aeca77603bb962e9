using System.Text.RegularExpressions;

namespace prineVio.Contracts;

/// <summary>
/// Decides whether a guard rule matches a connection. Every field the rule sets must match; a
/// field left empty matches anything.
/// </summary>
public static class GuardConnectionClassifier
{
    public static bool Matches(GuardRuleDto rule, string loginName, string applicationName, string clientAddress, DateTime seenUtc)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (!string.IsNullOrWhiteSpace(rule.LoginName) && !WildcardMatch(rule.LoginName, loginName))
            return false;
        // ApplicationUnset matches only connections that gave no application name.
        if (rule.ApplicationUnset)
        {
            if (!string.IsNullOrEmpty(applicationName)) return false;
        }
        else if (!string.IsNullOrWhiteSpace(rule.ApplicationName) && !WildcardMatch(rule.ApplicationName, applicationName))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(rule.SourceAddress) && !WildcardMatch(rule.SourceAddress, clientAddress))
            return false;
        // ISO weekdays: 1 = Monday ... 7 = Sunday.
        if (rule.MatchDays is { Count: > 0 } days && !days.Contains(seenUtc.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)seenUtc.DayOfWeek))
            return false;
        return InTimeWindow(seenUtc, rule.AfterMinuteOfDay, rule.BeforeMinuteOfDay);
    }

    /// <summary>
    /// Whether the time of day falls in the half-open window [after, before), in minutes since
    /// midnight. Either end may be open; when after is later than before the window wraps midnight.
    /// </summary>
    public static bool InTimeWindow(DateTime when, int? afterMinuteOfDay, int? beforeMinuteOfDay)
    {
        var minute = when.Hour * 60 + when.Minute;
        return (afterMinuteOfDay, beforeMinuteOfDay) switch
        {
            (null, null) => true,
            ({ } after, null) => minute >= after,
            (null, { } before) => minute < before,
            ({ } after, { } before) when after <= before => minute >= after && minute < before,
            ({ } after, { } before) => minute >= after || minute < before,
        };
    }

    /// <summary>Case-insensitive match where '*' stands for any run of characters and '?' for one.</summary>
    public static bool WildcardMatch(string pattern, string value)
    {
        var regex = "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(value ?? "", regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
    }
}

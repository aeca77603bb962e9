using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// Turns one SLA breach into the plain sentence a person reads - not a raw minute count - and judges its standing.
/// </summary>
public static class SlaBreachPresenter
{
    /// <summary>How many times its target a response has to run to count as badly missed.</summary>
    public const double BadlyMissedMultiple = 2.0;

    /// <summary>Whether a response ran past <see cref="BadlyMissedMultiple"/> times its target.</summary>
    public static bool IsBadlyMissed(int actualMinutes, int targetMinutes)
        => targetMinutes > 0 && actualMinutes > targetMinutes * BadlyMissedMultiple;

    /// <summary>
    /// An acknowledged breach is healthy; otherwise it is fix-now when badly missed and worth watching when not.
    /// </summary>
    public static FindingStatus StatusOf(int actualMinutes, int targetMinutes, DateTime? acknowledgedAtUtc)
    {
        // Acknowledgment wins even over a badly missed response.
        if (acknowledgedAtUtc != null)
            return FindingStatus.Healthy;

        // Badly missed means strictly more than twice the target: against 30 minutes, 60 is only
        // past and 61 is well past. A target of zero or less never counts as badly missed.
        return IsBadlyMissed(actualMinutes, targetMinutes) ? FindingStatus.FixNow : FindingStatus.WorthWatching;
    }

    /// <summary>
    /// Null once acknowledged, so a dealt-with breach stops reading as an open problem.
    /// </summary>
    public static string? Sentence(int actualMinutes, int targetMinutes, DateTime? acknowledgedAtUtc)
    {
        if (acknowledgedAtUtc != null)
            return null;

        var overage = IsBadlyMissed(actualMinutes, targetMinutes) ? "well past" : "past";
        return $"Took {FormatMinutes(actualMinutes)} against a {FormatMinutes(targetMinutes)} target — {overage} it.";
    }

    /// <summary>The name behind a breach's scope - the numeric priority it is kept under, or "All" for a breach raised against every priority.</summary>
    public static string ScopeLabel(string? scope)
    {
        if (string.IsNullOrEmpty(scope))
            return "All";

        // A scope that isn't a number is shown as it stands.
        return int.TryParse(scope, out var priorityId) ? WorkItemPriorityIds.GetName(priorityId) : scope;
    }

    /// <summary>
    /// Below a day minutes show exactly; from a day on, leftover minutes are dropped. 90 gives "1h
    /// 30m", 1500 gives "1d 1h".
    /// </summary>
    public static string FormatMinutes(int minutes)
    {
        if (minutes < 60)
            return $"{minutes}m";

        if (minutes < 24 * 60)
        {
            var hours = minutes / 60;
            var remainder = minutes % 60;
            return $"{hours}h {remainder}m";
        }

        var days = minutes / (24 * 60);
        var leftover = minutes % (24 * 60);
        return $"{days}d {leftover / 60}h";
    }
}

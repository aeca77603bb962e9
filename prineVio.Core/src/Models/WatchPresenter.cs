using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// One finding as the Watch window lists it: the bell notifications, the job problems and the
/// credit-rating lapses are all "something is wrong with a resource", and this is that shape — so the
/// window can show them as one list rather than three.
///
/// <para>Every rendering of the composite — the window today, a desktop surface later — says the same
/// thing the same way.</para>
/// </summary>
public static class WatchPresenter
{
    /// <summary>
    /// A bell notification, shaped as a finding.
    /// </summary>
    public static FindingListRow FromAlert(WebAlert alert, string? verb = null)
    {
        ArgumentNullException.ThrowIfNull(alert);

        // A cleared alert stays in the list but reads as healthy, with no detail, and is dated by
        // its last active time instead of its first.
        FindingStatus status = alert.IsActive
            ? FindingStatuses.OfSeverity(alert.Severity)
            : FindingStatus.Healthy;

        return FindingListRow.Health(
            id: alert.AlertTypeName + ":" + alert.ResourceGuid,
            thing: Nonempty(alert.DisplayName) ?? alert.AlertTypeName,
            status: status,
            typeName: alert.ResourceName,
            sentence: alert.IsActive ? DescribeAlert(alert) : null,
            since: alert.IsActive ? alert.FirstActiveUtc : alert.LastActiveUtc,
            sinceDetail: null,
            verb: verb);
    }

    /// <summary>
    /// A job problem, shaped as a finding.
    /// </summary>
    public static FindingListRow FromProblem(ProblemRow problem, string? verb = null)
    {
        ArgumentNullException.ThrowIfNull(problem);

        return FindingListRow.Health(
            id: problem.CheckTypeKey + ":" + problem.ScopeId,
            thing: problem.Title,
            status: problem.Status,
            typeName: problem.ScopeName,
            sentence: null,
            since: problem.OldestOccurrenceUtc,
            sinceDetail: ProblemSummaryPresenter.FindingCountText(problem.Count),
            verb: verb ?? problem.ActionVerb);
    }

    /// <summary>
    /// A warning, shaped as a finding — through the same <see cref="WarningPresenter.StatusOf"/> the
    /// Vat uses, so it never disagrees with a pill next to it.
    /// </summary>
    public static FindingListRow FromWarning(ExpiryWarning warning, string? verb = null)
    {
        ArgumentNullException.ThrowIfNull(warning);

        return FindingListRow.Health(
            id: $"warning:{warning.Kind}:{warning.ResourceGuid}",
            thing: warning.ResourceName,
            status: WarningPresenter.StatusOf(warning.State),
            typeName: warning.ResourceTypeName,
            sentence: DescribeWarning(warning),
            since: warning.DueDateUtc,
            sinceDetail: null,
            verb: verb ?? WarningPresenter.ActionVerb(warning));
    }

    private static string DescribeWarning(ExpiryWarning warning)
    {
        string name = Nonempty(warning.ResourceName) ?? "This item";
        string kind = warning.Kind == WarningKind.Service ? "service" : "expiry";

        // Arms are tried in order, so the guarded arms must stay above their unguarded fallbacks,
        // e.g. "due today" before the general day count.
        return warning.State switch
        {
            WarningState.MissingDate => $"{name} has no {kind} date recorded.",
            WarningState.DueSoon when warning.DaysRemaining is 0 => $"{name} is due today.",
            WarningState.DueSoon when warning.DaysRemaining is { } d => $"{name} is due in {d} day{(d == 1 ? "" : "s")}.",
            WarningState.DueSoon => $"{name} is due soon.",
            WarningState.Expired when warning.Kind == WarningKind.Service && warning.DueDateUtc is { } d
                => $"{name} was due for service on {d:d MMMM yyyy}.",
            WarningState.Expired when warning.Kind == WarningKind.Service => $"{name} is overdue for service.",
            WarningState.Expired when warning.DueDateUtc is { } d => $"{name} expired on {d:d MMMM yyyy}.",
            WarningState.Expired => $"{name} has expired.",
            _ => $"{name} is in date.",
        };
    }

    private static string DescribeAlert(WebAlert alert)
    {
        string name = Nonempty(alert.DisplayName) ?? alert.AlertTypeName;
        string? on = Nonempty(alert.ResourceName);

        return on is null ? $"{name} is firing." : $"{name} is firing on {on}.";
    }

    /// <summary>
    /// Whitespace-only names count as missing so the fallbacks apply.
    /// </summary>
    private static string? Nonempty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}

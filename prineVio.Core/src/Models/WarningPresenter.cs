using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// How a row's warning is rendered in a list, in one seat so the two surfaces that show it cannot
/// disagree.
///
/// <para>The Watch window and the Vat's counters both render an <see cref="ExpiryWarning"/>, and
/// before this existed each one answered "what does this pill read" and "what does this sentence read"
/// for itself.</para>
/// </summary>
public static class WarningPresenter
{
    /// <summary>
    /// The credit-rating result of a warning, worked out once.
    /// </summary>
    public static FindingStatus StatusOf(WarningState state)
        => state switch
        {
            WarningState.Expired => FindingStatus.FixNow,
            WarningState.MissingDate => FindingStatus.FixNow,
            WarningState.DueSoon => FindingStatus.WorthWatching,
            _ => FindingStatus.Healthy,
        };

    /// <summary>The short column label for a date cell: "Expired 25d ago", "No date", "Due in 12d" or
    /// "OK".</summary>
    public static string Label(ExpiryWarning warning)
    {
        ArgumentNullException.ThrowIfNull(warning);
        // DaysRemaining is negative once expired, so it is negated for display: -25 gives "Expired
        // 25d ago".
        return warning.State switch
        {
            WarningState.Expired => warning.DaysRemaining is { } d ? $"Expired {-d}d ago" : "Expired",
            WarningState.MissingDate => "No date",
            WarningState.DueSoon => warning.DaysRemaining is { } d ? $"Due in {d}d" : "Due soon",
            _ => "OK",
        };
    }

    /// <summary>The sentence a card shows for this warning on its own.</summary>
    public static string? Sentence(ExpiryWarning warning)
    {
        ArgumentNullException.ThrowIfNull(warning);

        if (warning.State == WarningState.Healthy)
            return null;

        // Any kind other than Expiry is worded as "Service".
        string kind = warning.Kind == WarningKind.Expiry ? "Expiry" : "Service";

        // The default arm covers DueSoon and any other non-healthy state.
        return warning.State switch
        {
            WarningState.MissingDate => $"{kind} date is not set, so this cannot be checked.",
            WarningState.Expired => warning.DaysRemaining is { } d ? $"{kind} was due {-d} days ago." : $"{kind} is overdue.",
            _ => warning.DaysRemaining is { } d ? $"{kind} is due in {d} days." : $"{kind} is due soon.",
        };
    }

    /// <summary>
    /// The imperative a warning implies, for a surface that asks users to act.
    /// </summary>
    /// <remarks>
    /// <see cref="WarningState.MissingDate"/> implies nothing was ever set, so it cannot have lapsed;
    /// it asks for a date rather than a replacement.
    /// </remarks>
    public static string? ActionVerb(ExpiryWarning warning)
    {
        ArgumentNullException.ThrowIfNull(warning);

        return warning.State switch
        {
            WarningState.MissingDate => "Set a date",
            WarningState.Expired => "Replace",
            WarningState.DueSoon => "Plan it",
            _ => null,
        };
    }

    /// <summary>
    /// The headline a manager reads first: how much needs doing. Kept away from the pages so a desktop
    /// summary can say the same thing later.
    /// </summary>
    public static string Headline(IReadOnlyList<ExpiryWarning> warnings)
    {
        ArgumentNullException.ThrowIfNull(warnings);

        // Counts every state StatusOf does not map to Healthy, so DueSoon rows count as flagged
        // but get no clause of their own.
        int flagged = warnings.Count(w => StatusOf(w.State) != FindingStatus.Healthy);
        if (flagged == 0)
            return "Nothing out of date — every tracked component is in date.";

        int expired = warnings.Count(w => w.State == WarningState.Expired);
        int undated = warnings.Count(w => w.State == WarningState.MissingDate);

        // Example: 3 flagged (1 expired, 1 undated, 1 due soon) reads "3 components need attention
        // — 1 out of date, 1 with no date set."
        string lead = flagged == 1 ? "1 component needs attention" : $"{flagged:N0} components need attention";

        var parts = new List<string>();
        if (expired > 0) parts.Add($"{expired:N0} out of date");
        if (undated > 0) parts.Add($"{undated:N0} with no date set");

        // When every flagged item is only due soon, the lead stands alone.
        return parts.Count == 0 ? $"{lead}." : $"{lead} — {string.Join(", ", parts)}.";
    }
}

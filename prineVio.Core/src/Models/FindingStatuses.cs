using System.Collections.Generic;

namespace prineVio.Core.Models;

/// <summary>
/// The one place a band becomes a status — the only place a status becomes
/// a word — so every card tints and words health the same way.
///
/// The band range is the same closed set <see cref="SeverityBands"/> and
/// <c>events.severity_id</c> hold, ordered worst to mildest. A band this
/// does not recognise maps to <see cref="FindingStatus.WorthWatching"/>,
/// never to healthy: an unreadable reading must not read as all-clear, the
/// same handling a missing reading gets.
/// </summary>
public static class FindingStatuses
{
    /// <summary>The status one band reads as.</summary>
    public static FindingStatus Of(string band)
    {
        // Matching is exact and case-sensitive, so "critical" or "High " fall to the fallback arm
        // and read as worth watching.
        return band switch
        {
            // A fault: lead with what broke.
            "Critical" or "Error" or "High" => FindingStatus.FixNow,

            // A condition to name and watch, not to lead with.
            "Medium" or "Low" => FindingStatus.WorthWatching,

            // Said as something: inside its threshold, reached on purpose.
            "Info" => FindingStatus.Healthy,

            // Outside the set is not evidence that all is well.
            _ => FindingStatus.WorthWatching,
        };
    }

    /// <summary>
    /// The status one recorded severity reads as, through its band, so a raw
    /// identifier or any future string still tints and words health the
    /// same way a known band does.
    /// </summary>
    public static FindingStatus OfSeverity(string severity)
    {
        // The severity is normalised to a band first, so this method and the band switch can never
        // disagree on what a known band means.
        return Of(SeverityBands.Of(severity));
    }

    /// <summary>
    /// The status a resource with nothing above it reads as — everything
    /// measured is inside its thresholds and nothing is wrong.
    /// </summary>
    public static FindingStatus Nothing => FindingStatus.Healthy;

    /// <summary>
    /// The worse of two statuses. <see cref="FindingStatus"/> is declared
    /// best first, so descending order is this one comparison.
    /// </summary>
    public static FindingStatus Worst(FindingStatus a, FindingStatus b)
    {
        // Ties return a, so two equal statuses give back the first; the cast relies on the enum's
        // declaration order, and reordering its members would invert every comparison.
        return (int)a >= (int)b ? a : b;
    }

    /// <summary>
    /// The status a parent takes from what is beneath it: its own state is
    /// never the worst thing that can be true — a child's is, since a fault
    /// on one of two machines is a fault on the pair.
    /// </summary>
    public static FindingStatus RollUp(IEnumerable<string> bandsBeneath)
    {
        // A null sequence is a caller error, while an empty one is a valid parent with nothing
        // beneath it and reads as healthy.
        ArgumentNullException.ThrowIfNull(bandsBeneath);

        string? worst = null;

        foreach (var band in bandsBeneath)
        {
            // Null entries are skipped rather than treated as unreadable, so a list holding only
            // nulls rolls up to healthy, the same as an empty list.
            if (band != null)
            {
                worst = SeverityBands.Worst(worst, band);
            }
        }

        // The worst band is mapped only once at the end; a band outside the known set still lands
        // on worth watching through the fallback arm.
        return worst == null ? FindingStatus.Healthy : Of(worst);
    }

    /// <summary>
    /// The one word a card or a heading says a status in — never a number,
    /// never a severity, never the severity's own grade.
    /// </summary>
    public static string Label(FindingStatus status)
    {
        // Any status not named here, including one added later, is worded as healthy.
        return status switch
        {
            FindingStatus.WorthWatching => "Worth watching",
            FindingStatus.FixNow => "Fix now",
            _ => "Healthy",
        };
    }

    /// <summary>
    /// Whether a card at this status should offer the operator a next step.
    /// Healthy offers none — there is nothing to fix.
    /// </summary>
    public static bool OffersAction(FindingStatus status)
    {
        // Every status other than healthy offers a step, so a new status added to the enum offers
        // one by default.
        return status != FindingStatus.Healthy;
    }
}

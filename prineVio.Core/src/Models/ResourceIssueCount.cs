using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>Open issues + firing alerts for one resource, carried inline so a
/// refresh never fans out per row (one relationship, two
/// surfaces).</summary>
public sealed record ResourceIssueCount(
    int OwnOpenCount,
    int SubtreeOpenCount,
    int OwnFiringAlerts,
    int SubtreeFiringAlerts,
    [property: MaxLength(30)] string OwnTopBand,
    [property: MaxLength(30)] string SubtreeTopBand)
{
    /// <summary>Count for the active scope: the row's own ledger when the
    /// subtree checkbox is off, the subtree roll-up when on.</summary>
    public int Total(bool includeChildren) => includeChildren
        ? SubtreeOpenCount + SubtreeFiringAlerts
        : OwnOpenCount + OwnFiringAlerts;

    /// <summary>Band for the active scope — drives the error tint class.</summary>
    public string Band(bool includeChildren) => includeChildren ? SubtreeTopBand : OwnTopBand;
}

using System;

namespace prineVio.Core.Models;

/// <summary>
/// One person-facing info considered as a node anywhere on the prineVio UI.
/// Implemented by <see cref="AttentionEntry"/> and <see cref="AttentionObjectView"/>;
/// consumed by the page-level Problems card's "Show details…" popover
/// to render an entry's timestamp, rule name, resource, why-it-fired, and last log
/// without duplicating layout code across payload shapes.
/// </summary>
/// <remarks>
/// Surface is intentionally narrow — just the members the drill-down popover needs.
/// WarningKind, MessageCount, FirstSeen and the other row-only properties on
/// <see cref="AttentionEntry"/> are NOT part of this interface (they have no Object
/// equivalent, so including them would force a default for the missing-side and
/// obscure which properties actually share meaning).
/// </remarks>
public interface IEntitySummary
{
    /// <summary>
    /// Members shared by AttentionEntry and AttentionObjectView; adding one here forces both to
    /// implement it.
    /// </summary>
    int ResourceId { get; }
    string Title { get; }
    string ResourceName { get; }
    string Severity { get; }
    /// <summary>
    /// Named as UTC, so callers convert to local time only at render time.
    /// </summary>
    DateTime TimestampUtc { get; }
}

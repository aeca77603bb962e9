namespace prineVio.Core.Models;

/// <summary>
/// The issue-count pill drawn on a resource tree row, one per resource, resolved in ONE place.
///
/// <para>Before this the same resolution was written twice — once for the desktop tree adapter
/// (<c>ResourceTreeNode.ApplyServerDerived</c>) and once for the web tree (<c>ResourceTreeBlazor</c>) —
/// and they had already drifted: the web copy alone knew about virtual groups and per-resource scoping,
/// so a group's count on the desktop tree was always 0. The two now both delegate here.</para>
///
/// <para>Definitions live in <see cref="SeverityBands"/>; this type owns the assembly of those pieces
/// only, so no caller re-derives the pill's colour or count.</para>
/// </summary>
/// <param name="Count">The number drawn on the pill.</param>
/// <param name="Band">Severity band of the pill — one of <see cref="SeverityBands"/>.</param>
/// <param name="Tooltip">
/// What the pill counts. A bare number reads as unqualified; on a resource that has failing child
/// resources the two must not look interchangeable.
/// </param>
public readonly record struct TreeRowBadge(
    int Count,
    [property: System.ComponentModel.DataAnnotations.MaxLength(30)]
    string Band,
    string Tooltip)
{
    /// <summary>
    /// Builds the badge map from per-resource issue counts — the shape
    /// <c>SyncResult&lt;DbResource&gt;.ResourceIssueCounts</c> carries.
    /// </summary>
    /// <remarks>
    /// The pill counts the resource's own issues together with its descendants', and when the two
    /// totals differ the tooltip says how many are the resource's own. For a leaf the two counts are
    /// the same and that clause is not added.
    /// </remarks>
    public static Dictionary<int, TreeRowBadge> FromIssueCounts(
        IReadOnlyDictionary<int, ResourceIssueCount> counts)
    {
        // A null map is a caller error here, unlike ResolveFor, which treats a null map as "no
        // badges" and returns default.
        ArgumentNullException.ThrowIfNull(counts);

        Dictionary<int, TreeRowBadge> result = new(counts.Count);

        foreach ((int resourceId, ResourceIssueCount count) in counts)
        {
            // The pill counts the whole branch, so a resource with a clean tally of its own but
            // failing descendants still gets a pill.
            int total = count.Total(includeChildren: true);
            // Resources with nothing open get no entry at all, so ResolveFor's missing-key path
            // covers the zero case too.
            if (total <= 0)
                continue;

            string band = count.Band(includeChildren: true);
            int own = count.Total(includeChildren: false);

            string tooltip;
            // Equal totals mean no descendant issues, so the tooltip speaks of this resource
            // alone; e.g. own 2, total 2 reads "2 open issues on this resource".
            if (own == total)
            {
                tooltip = total == 1 ? "1 open issue on this resource" : $"{total} open issues on this resource";
            }
            else
            {
                // Worked example: total 5, own 2 reads "5 open issues in this branch — 2 on this
                // resource".
                string ownClause = own == 1 ? "1 on this resource" : $"{own} on this resource";
                tooltip = BranchIssuesSentence(total) + " — " + ownClause;
            }

            result[resourceId] = new TreeRowBadge(total, band, tooltip);
        }

        return result;
    }

    /// <summary>
    /// The badge a tree row should show, or <see langword="default"/>.
    ///
    /// <para>A virtual group (Company / Power BI Reports / Azure Projects) is a label, not a folder:
    /// the server keeps no per-group tally, so a tally read straight off the map would be permanently
    /// zero even when its children are failing. Such a group takes the total of its children's issues,
    /// and says so rather than pretending the number is its own.</para>
    ///
    /// <para>Every real resource resolves from its own tally, whether or not it has children.</para>
    ///
    /// <para>A resource the server has no badge for returns <see langword="default"/>, so no caller
    /// keeps a stale pill after the last issue clears.</para>
    /// </summary>
    public static TreeRowBadge ResolveFor(
        Resource resource,
        IReadOnlyDictionary<int, TreeRowBadge>? badges)
    {
        ArgumentNullException.ThrowIfNull(resource);

        if (badges is null)
            return default;

        if (resource.IsVirtualGroup)
        {
            // The criterion is IsVirtualGroup alone: a virtual folder stands for no real resource,
            // so it keeps no tally of its own and its count is the fold of its children.
            int rollup = 0;
            // Null until the first child is folded; SeverityBands.Worst is handed this null on the
            // first child.
            string? band = null;

            foreach (var child in resource.Children)
            {
                // Recursion lets a virtual group nested in another virtual group roll up its own
                // children first.
                var childBadge = ResolveFor(child, badges);
                rollup += childBadge.Count;
                band = SeverityBands.Worst(band, childBadge.Band);
            }

            // With no children, or none with issues, the band may still be null, so returning here
            // keeps a null band out of the badge.
            if (rollup <= 0)
                return default;

            string tooltip = rollup == 1
                ? "1 open issue in this group"
                : $"{rollup} open issues in this group";

            // rollup > 0 means at least one child had a non-default badge, so band was set from
            // it.
            return new TreeRowBadge(rollup, band!, tooltip);
        }

        // Id 0 is treated as having no server tally and never looked up.
        if (resource.ResourceId == 0 || !badges.TryGetValue(resource.ResourceId, out var badge))
            return default;

        // A stored zero-count badge still reads as no pill.
        return badge.Count > 0 ? badge : default;
    }

    /// <summary>
    /// "5 open issues in this branch" / "1 open issue in this branch" — the pill's head fragment,
    /// for callers appending their own remainder.
    /// </summary>
    public static string BranchIssuesSentence(int count)
        => count == 1
            ? "1 open issue in this branch"
            : $"{count} open issues in this branch";
}

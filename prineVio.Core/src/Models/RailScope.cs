namespace prineVio.Core.Models;

/// <summary>
/// A resolved rail-selection filter, normalised once so each service does not
/// re-parse the identifier lists (MPS-589).
/// </summary>
/// <remarks>
/// <para>
/// Every selected resource lands in both the id set and the guid set, and an
/// empty selection is <i>no constraint</i>, not "match nothing" — the unfiltered
/// default slice stays loadable (see <see cref="UnfilteredAt"/>).
/// </para>
/// <para>
/// A decode problem is carried in <see cref="Error"/> alongside the selection, so
/// a caller that must react to it can, and one that need not simply ignores it.
/// </para>
/// </remarks>
public sealed class RailScope
{
    /// <summary>
    /// Shared by every unfiltered scope and never mutated, so one empty set serves all versions
    /// without allocating per call.
    /// </summary>
    private static readonly HashSet<int> EmptyIds = new();
    private static readonly HashSet<Guid> EmptyGuids = new();

    private RailScope(bool hasSelection, bool includesChildren,
        IReadOnlySet<int> ids, IReadOnlySet<Guid> guids, string? error, int version)
    {
        HasSelection = hasSelection;
        IncludesChildren = includesChildren;
        Ids = ids;
        Guids = guids;
        Error = error;
        Version = version;
    }

    /// <summary>
    /// False when the rail selected nothing, which is "no constraint" rather than
    /// "match nothing" (the default slice loads every resource). Kept separate
    /// from <see cref="IncludesChildren"/> so the empty selection is not conflated
    /// with a genuine <c>none</c> group-children mode (MPS-509).
    /// </summary>
    public bool HasSelection { get; }

    /// <summary>True when the caller must also pass the chosen resource's descendants (MPS-509).</summary>
    public bool IncludesChildren { get; }

    /// <summary>The ids the selection names, or the empty set when nothing was selected.</summary>
    public IReadOnlySet<int> Ids { get; }

    /// <summary>
    /// The guids the selection names, or the empty set when nothing was selected.
    /// </summary>
    public IReadOnlySet<Guid> Guids { get; }

    /// <summary>
    /// The error to surface to the caller, or null when every element decoded.
    /// </summary>
    public string? Error { get; }

    /// <summary>
    /// The filter version the scope was decoded at (MPS-589).
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// The ids as a collection for a parameterised <c>ds_resources_by_ids</c>
    /// call, or null when nothing was selected — an empty collection would bind
    /// no rows, not fall through to the no-filter default.
    /// </summary>
    public IReadOnlyCollection<int>? IdsOrNull => HasSelection ? Ids : null;

    /// <summary>The empty-selection scope at a given filter version: no constraint.</summary>
    public static RailScope UnfilteredAt(int version) =>
        new(hasSelection: false, includesChildren: false,
            EmptyIds, EmptyGuids, error: null, version);

    /// <summary>
    /// Builds a scope from a resolved selection. Each reference contributes its id
    /// and its guid; the result always counts as a selection.
    /// </summary>
    public static RailScope Of(
        IEnumerable<ResourceRef> refs,
        bool includesChildren,
        string? error,
        int version)
    {
        // Checked before the loop so a null sequence fails here rather than yielding a scope with
        // a half-built selection.
        ArgumentNullException.ThrowIfNull(refs);
        HashSet<int> ids = [];
        HashSet<Guid> guids = [];
        // Duplicate refs collapse in the sets, so two refs naming one resource give an id set of
        // size one, not two.
        foreach ((int id, Guid guid) in refs)
        {
            ids.Add(id);
            guids.Add(guid);
        }
        // An empty refs sequence still yields a selection that matches nothing, unlike
        // UnfilteredAt, which matches everything.
        return new RailScope(hasSelection: true, includesChildren, ids, guids, error, version);
    }

    /// <summary>True when the resource id is selected, or when nothing was selected.</summary>
    public bool Contains(int resourceId) => !HasSelection || Ids.Contains(resourceId);

    /// <summary>
    /// True when the resource guid is selected, or when nothing was selected.
    /// </summary>
    /// <remarks>
    /// A resource whose store guid is absent is kept only by an unfiltered scope:
    /// once a selection exists it has no identity a selection can name.
    /// </remarks>
    public bool Contains(Guid? resourceGuid) =>
        !HasSelection || (resourceGuid is { } guid && Guids.Contains(guid));

    /// <summary>
    /// Filters a sequence by id, passing it through unchanged when nothing was
    /// selected (MPS-589).
    /// </summary>
    public IEnumerable<T> Filter<T>(IEnumerable<T> source, Func<T, int> idSelector)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(idSelector);
        // Returning the source itself avoids a pass-through iterator when there is no constraint.
        if (!HasSelection)
        {
            return source;
        }
        // The set is captured once so the deferred predicate does not re-read the property on each
        // element.
        IReadOnlySet<int> ids = Ids;
        // Deferred: the predicate runs when the caller enumerates, and the selector is invoked
        // once per element.
        return source.Where(x => ids.Contains(idSelector(x)));
    }
}

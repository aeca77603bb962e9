using System.Collections.Generic;
using System.Linq;
using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// State of a resource-tree rail (<see cref="Components.ResourceRail.ResourceRail"/>),
/// exposed as a cascading value so consumers can act on its state without
/// owning it.
///
/// <para>
/// Holds UI state only: which roots are loaded, which nodes are expanded,
/// the selection, the working-set filter and the host-supplied row behaviour.
/// </para>
/// </summary>
public sealed class ResourceTreeState
{
    /// <summary>
    /// Set only when a viewport change closed the rail; a manual toggle or explicit close clears
    /// it, so only this flag lets a return to wide viewport reopen the rail.
    /// </summary>
    private bool   _closedByViewport;

    public bool RailOpen { get; private set; }

    /// <summary>True while the page layout hides the rail; it cannot be toggled.</summary>
    public bool   RailUnavailable { get; private set; } = true;

    /// <summary>True while the viewport is compact (tablet/phone); the rail overlays and closes on navigation.</summary>
    public bool CompactViewport { get; private set; }
    public string ScopeTitle { get; private set; } = "Resources";
    public System.Collections.Generic.IReadOnlyList<int> ScopeTypeIds { get; private set; }
    public System.Collections.Generic.IReadOnlyCollection<int> AllowedTypeIds { get; private set; }
    public bool                                               ShowRemoved    { get; private set; }
    public System.Collections.Generic.List<Resource> Roots          { get; private set; }
    public bool   IsLoadingRoots { get; private set; }
    public string RootsError     { get; private set; }
    public bool   HasRootsError  => RootsError is not null;
    public string SearchTerm     { get; private set; } = string.Empty;

    public bool RootsHasMore  { get; private set; }
    public int  RootsCursor   { get; private set; }
    public int  KnownResourceCount { get; private set; }
    public System.Collections.Generic.HashSet<System.Guid> ExpandedGuids { get; private set; }

    public ResourceRailMode Mode { get; private set; }

    private readonly System.Collections.Generic.List<Resource> _filterResources = new();

    /// <summary>Snapshot of the working-set resources.</summary>
    public System.Collections.Generic.IReadOnlyList<Resource> FilterResources => _filterResources;

    /// <summary>Which filter axis the host is currently projecting.</summary>
    public RailFilterKind FilterKind { get; private set; }

    /// <summary>
    /// Counter incremented by every mutation that should invalidate the
    /// host's cached scoped projection — filter kind, include-children,
    /// scope, working-set contents, tenant. Starts at zero.
    /// </summary>
    public int FilterVersion { get; private set; }

    /// <summary>
    /// True when the host's <see cref="RailScope"/> projection was computed
    /// against a different <see cref="FilterVersion"/> than the state
    /// currently holds, i.e. a re-resolve is needed.
    /// </summary>
    public bool RailScopeIsStale => RailScope.Version != FilterVersion;

    /// <summary>
    /// True while a scope projection is being computed. Lets hosts show
    /// "Loading…" rather than "No matching resources" for the brief window
    /// between a mode switch and the projection arriving.
    /// </summary>
    public bool IsResolvingRailScope { get; private set; }

    /// <summary>
    /// Per-resource-id projection supplied by the host, precomputed
    /// for the rail's current scope.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, TreeRowBadge> RowBadges { get; private set; }

    /// <summary>Optionally recompute badges after local tree mutations between cascade changes.</summary>
    public System.Func<bool, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<int, TreeRowBadge>>> RowBadgesRefresher { get; private set; }

    /// <summary>
    /// Which facet is selected for the resource in <see cref="Selected"/>,
    /// by facet id. Null means the type's default facet.
    /// </summary>
    public string SelectedFacet { get; private set; }

    /// <summary>
    /// Bumps whenever something the rail renders — the working-set
    /// snapshot or a resource's details — has changed since the last render,
    /// so rows compared against the version they last rendered re-render.
    /// </summary>
    public int RowRenderVersion { get; private set; }

    /// <summary>
    /// Host-supplied inline action shown on a row, read by
    /// <see cref="ResourceRailBase"/> generically; the type's owner keeps
    /// its own non-generic handle on the same object to reach its adapters.
    /// </summary>
    public object RowAction { get; private set; }

    /// <summary>The active row action's row-issued dispatch, when the host set one (<see cref="IRowActionHost{T}.HandleRowClick"/>).</summary>
    public System.Func<Resource, System.Threading.Tasks.Task> OnRowClick { get; private set; }

    /// <summary>The active row action's chosen-set membership predicate, when the host set one (<see cref="IRowActionHost{T}.Contains"/>).</summary>
    public System.Func<Resource, bool> CanSelectRow { get; private set; }

    /// <summary>The active row action's expansion predicate, when the host set one (<see cref="IRowActionHost{T}.CanExpand"/>).</summary>
    public System.Func<Resource, bool> CanExpandRow { get; private set; }

    /// <summary>
    /// The host's own three-state check query for a row (see <see cref="ResourceTreeState.SetRowCheckBehaviour"/>); null when the host uses generic chosen-set membership.
    /// </summary>
    public System.Func<Resource, TreeCheckState?> RowCheckState { get; private set; }

    /// <summary>The host's own check toggle for a row (see <see cref="ResourceTreeState.SetRowCheckBehaviour"/>); null when the host uses generic chosen-set membership.</summary>
    public System.Func<Resource, bool, bool> RowCheckToggle { get; private set; }

    public Resource Selected { get; private set; }
    public Resource Current  { get; private set; }
    public bool     IsLoadingDetails { get; private set; }

    public event System.Action OnChanged;

    /// <summary>
    /// Attempts to retrieve a known resource by its database Guid.
    /// Enables direct lookup of root-level resources without traversing the full tree.
    /// </summary>
    /// <returns>True if the resource was found, false otherwise.</returns>
    public bool TryGetKnownResource(System.Guid guid, out Resource resource)
        => _knownByGuid.TryGetValue(guid, out resource);

    /// <summary>
    /// Registers resources in the Guid lookup index (enables direct lookup by ResourceGuid).
    /// Called after loading roots or refreshing a subtree.
    /// </summary>
    public void RegisterKnown(System.Collections.Generic.IEnumerable<Resource> resources)
    {
        foreach (var resource in resources)
        {
            // Resources without a Guid are not indexed and so can't be found through
            // TryGetKnownResource; a later resource with the same Guid replaces the earlier entry.
            if (resource.ResourceGuid is { } guid)
                _knownByGuid[guid] = resource;
        }
    }

    /// <summary>
    /// True when <paramref name="resource"/> (by database identity) is the
    /// currently open one — this is how nodes render their active state.
    /// </summary>
    public bool IsCurrent(Resource resource)
        => resource is not null && Current is not null
           && (resource.ResourceGuid is { } g
                 ? Current.ResourceGuid == g
                 : ReferenceEquals(Current, resource));

    /// <summary>
    /// Marks the resource as open directly in the tree's state.
    /// Fires <see cref="OnChanged"/>, since bindings read
    /// <see cref="Current"/> to refresh their detail column.
    /// </summary>
    public void SetCurrent(Resource resource)
    {
        Current = resource;
        OnChanged?.Invoke();
    }

    public void SetFilterKind(RailFilterKind kind)
    {
        if (FilterKind == kind) return;
        FilterKind = kind;
        // FilterVersion is bumped only on an actual change, so hosts don't re-resolve for a
        // repeated call.
        FilterVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>Whether the filter projection includes the children of matching resources.</summary>
    public bool IncludeChildren { get; private set; } = true;

    public void SetIncludeChildren(bool include)
    {
        if (IncludeChildren == include) return;
        IncludeChildren = include;
        FilterVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// The host's resolved scope projection, which the rail reads to know
    /// which rows to render.
    /// </summary>
    public RailScope RailScope { get; private set; } = RailScope.UnfilteredAt(0);

    /// <summary>Marks the host's scope resolution as in flight; the renderer can show "Loading…" in that window.</summary>
    public void BeginResolvingRailScope()
    {
        if (IsResolvingRailScope) return;
        IsResolvingRailScope = true;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Hands the host's freshly-resolved scope to the rail and ends the
    /// in-flight resolution.
    /// </summary>
    public void SetRailScope(RailScope scope)
    {
        // A null scope would break RailScopeIsStale, which reads RailScope.Version
        // unconditionally.
        System.ArgumentNullException.ThrowIfNull(scope);
        RailScope = scope;
        // Clears the in-flight flag even if BeginResolvingRailScope was never called.
        IsResolvingRailScope = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Hands the rail the host's precomputed per-resource-id projection for the rail's current scope. Pass
    /// <paramref name="refresher"/> for hosts with changing local badges/groups.
    /// </summary>
    public void SetRowBadges(System.Collections.Generic.IReadOnlyDictionary<int, TreeRowBadge> badges, System.Func<bool, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<int, TreeRowBadge>>> refresher = null)
    {
        RowBadges = badges;
        RowBadgesRefresher = refresher;
        OnChanged?.Invoke();
    }

    public void SetMode(ResourceRailMode mode)
    {
        if (Mode == mode) return;
        Mode = mode;
        OnChanged?.Invoke();
    }

    /// <summary>Updates the allowed type ids and fires <see cref="OnChanged"/>.</summary>
    public void SetAllowedTypes(System.Collections.Generic.IReadOnlyCollection<int> typeIds)
    {
        AllowedTypeIds = typeIds;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Toggles the "show removed resources" filter. Flipping it drops
    /// the loaded roots and subtree: every materialised row was fetched
    /// against the previous value, and the next load re-fetches with the new one.
    /// </summary>
    public void SetShowRemoved(bool show)
    {
        if (ShowRemoved == show) return;
        ShowRemoved = show;
        // ExpandedGuids is dropped here too, unlike InvalidateRoots, because expansion was built
        // against the old removed-visibility.
        Roots = null;
        KnownResourceCount = 0;
        RootsError = null;
        _knownByGuid.Clear();
        ExpandedGuids = null;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Host-assigned behaviour for every row in the tree: <paramref name="onRowClick"/>
    /// fires on a row's title/checkbox tap (awaited), <paramref name="canSelectRow"/>
    /// decides a row's checkbox state, and <paramref name="canExpandRow"/> limits
    /// which rows get an expander; non-expandable rows render as leaves.
    /// Doesn't bump <see cref="RowRenderVersion"/>.
    /// </summary>
    public void SetRowBehaviour(object rowAction, System.Func<Resource, System.Threading.Tasks.Task> onRowClick, System.Func<Resource, bool> canSelectRow = null, System.Func<Resource, bool> canExpandRow = null)
    {
        RowAction = rowAction;
        OnRowClick = onRowClick;
        CanSelectRow = canSelectRow;
        CanExpandRow = canExpandRow;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Sets a per-row three-state check query and toggle that override the
    /// row action's chosen-set checkbox. <c>null</c> for both leaves generic
    /// chosen-set membership.
    /// </summary>
    public void SetRowCheckBehaviour(System.Func<Resource, TreeCheckState?> rowCheckState, System.Func<Resource, bool, bool> rowCheckToggle)
    {
        RowCheckState = rowCheckState;
        RowCheckToggle = rowCheckToggle;
        OnChanged?.Invoke();
    }

    /// <summary>Clears the host-assigned row behaviour, returning the rail to its defaults.</summary>
    public void ClearRowBehaviour()
    {
        // Returns without raising OnChanged when everything is already null, so repeated clears
        // from host teardown don't re-render.
        if (RowAction is null && OnRowClick is null && CanSelectRow is null && CanExpandRow is null
            && RowBadges is null && RowBadgesRefresher is null
            && RowCheckState is null && RowCheckToggle is null)
            return;
        RowAction = null;
        OnRowClick = null;
        CanSelectRow = null;
        CanExpandRow = null;
        // Badges and their refresher are cleared here as well, although SetRowBehaviour doesn't
        // set them.
        RowBadges = null;
        RowBadgesRefresher = null;
        RowCheckState = null;
        RowCheckToggle = null;
        OnChanged?.Invoke();
    }

    public HashSet<System.Guid> GetFilteredResourceGuids()
        => [.. _filterResources.Where(r => r.ResourceGuid.HasValue).Select(r => r.ResourceGuid!.Value)];

    public HashSet<int> GetFilteredResourceIds()
        => [.. _filterResources.Where(r => r.ResourceId != 0).Select(r => r.ResourceId)];

    /// <summary>
    /// Membership is by Guid only; a resource with no Guid is never considered filtered, and null
    /// returns false.
    /// </summary>
    public bool IsFiltered(Resource resource)
        => resource?.ResourceGuid is { } guid && _filterResources.Any(r => r.ResourceGuid == guid);

    /// <summary>
    /// Adds a resource to the working set. Bumps <see cref="FilterVersion"/>
    /// so host caches keyed on it see the changed contents.
    /// </summary>
    public void AddFilter(Resource resource)
    {
        System.ArgumentNullException.ThrowIfNull(resource);
        // Duplicate adds by Guid are ignored without bumping either version.
        if (IsFiltered(resource)) return;
        _filterResources.Add(resource);
        RowRenderVersion++; // the working-set snapshot changed
        FilterVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Removes a resource from the working set. Bumps <see cref="FilterVersion"/>
    /// the same way <see cref="AddFilter"/> does.
    /// </summary>
    public void RemoveFilter(Resource resource)
    {
        // Matching compares nullable Guids, so a Guid-less resource matches the first Guid-less
        // entry in the working set.
        var existing = _filterResources.FirstOrDefault(r => r.ResourceGuid == resource.ResourceGuid);
        if (existing is null) return;
        _filterResources.Remove(existing);
        RowRenderVersion++; // the working-set snapshot changed
        FilterVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Batch remove: one snapshot shrink and one render tick instead of one
    /// per resource. Bumps <see cref="FilterVersion"/> once when anything was
    /// actually removed — an empty/absent set stays a full no-op, with no
    /// <see cref="OnChanged"/> either.
    /// </summary>
    public void RemoveFilters(System.Collections.Generic.IEnumerable<Resource> resources)
    {
        System.ArgumentNullException.ThrowIfNull(resources);
        // Null entries and Guid-less resources are skipped; the set makes repeated resources cost
        // one lookup.
        var guids = resources.Select(r => r?.ResourceGuid).Where(g => g.HasValue).Select(g => g.Value).ToHashSet();
        if (guids.Count == 0) return;
        var removed = _filterResources.RemoveAll(r => r.ResourceGuid is { } g && guids.Contains(g));
        if (removed == 0) return;
        RowRenderVersion++; // the working-set snapshot changed
        FilterVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Empties the working set. Bumps <see cref="FilterVersion"/> the
    /// same way <see cref="AddFilter"/>/<see cref="RemoveFilter"/> do.
    /// </summary>
    public void ClearFilters()
    {
        if (_filterResources.Count == 0) return;
        _filterResources.Clear();
        RowRenderVersion++; // the working-set snapshot changed
        FilterVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Flips the rail, recording that the change was manual — so a later
    /// compact→wide viewport change can't reopen a rail its owner closed.
    /// </summary>
    public void ToggleRail()
    {
        // While the layout hides the rail, toggling neither opens it nor clears the viewport
        // marker.
        if (RailUnavailable) return;
        RailOpen = !RailOpen;
        _closedByViewport = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Makes the rail available and opens it, unless the viewport is compact,
    /// where it stays closed. No-op when already in that state.
    /// </summary>
    public void EnsureRailOpen()
    {
        var shouldBeOpen = !CompactViewport;
        // Proceeds if the rail is still unavailable even when RailOpen already matches, so
        // availability is always restored.
        if (RailOpen == shouldBeOpen && !RailUnavailable) return; // no-op when already in the right state
        RailOpen = shouldBeOpen;
        RailUnavailable = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Toggles between compact viewport (tablet/mobile) and wide viewport (desktop).
    /// On compact entry, closes an open rail and marks it as viewport-managed;
    /// expanding back to wide reopens only a rail closed that way, so a manual
    /// close stays closed.
    /// </summary>
    public void SetCompactViewport(bool compact)
    {
        if (CompactViewport == compact) return; // no-op if already in the requested state
        CompactViewport = compact;
        // Only an open rail is marked viewport-managed; a rail already closed on compact entry
        // stays closed on returning to wide.
        if (compact && RailOpen)
        {
            RailOpen = false;
            _closedByViewport = true;
        }
        else if (!compact && _closedByViewport && !RailUnavailable)
        {
            RailOpen = true;
            _closedByViewport = false;
        }
        OnChanged?.Invoke();
    }

    /// <summary>Marks the rail as unavailable for the current page layout and closes it. No-op if already unavailable.</summary>
    public void MarkRailUnavailable()
    {
        if (RailUnavailable) return;
        RailUnavailable = true;
        RailOpen = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Ensures the rail is closed if currently open. No-op if already closed.
    /// Clears the viewport-managed marker, so a later viewport round trip
    /// doesn't reopen it.
    /// </summary>
    public void EnsureRailClosed()
    {
        // Cleared before the early return so a closed rail that was viewport-managed also stops
        // being reopened.
        _closedByViewport = false;
        if (!RailOpen) return;
        RailOpen = false;
        OnChanged?.Invoke();
    }

    /// <summary>Sets the scope: tab title and the root resources' type ids.
    /// Arriving with a different type-id set drops the loaded roots,
    /// subtree, paging and search.</summary>
    public void ConfigureScope(string title, System.Collections.Generic.IReadOnlyList<int> typeIds)
    {
        ScopeTitle = string.IsNullOrWhiteSpace(title) ? "Resources" : title;
        // Current is cleared and FilterVersion bumped on every call, even for the same scope; only
        // roots, paging and search depend on the type ids changing.
        Current = null; // back to baseline
        FilterVersion++; // invalidate host caches on every scope entry
        // Sequence comparison: same ids in a different order count as a different scope.
        if (!ScopeEquals(ScopeTypeIds, typeIds))
        {
            ScopeTypeIds = typeIds;
            Roots = null;
            ExpandedGuids = null;
            RootsError = null;
            ResetRootPaging();
            ResetSearch();
            _knownByGuid.Clear(); // their subtrees belong to the old scope
        }
        OnChanged?.Invoke();
    }


    /// <summary>Marks the root load as in flight, keeping any already-loaded roots.
    /// No-op while a load is already in flight without an error to replace.
    /// </summary>
    public void BeginLoadingRoots()
    {
        // A load already in flight is not restarted, but one that has errored is, clearing the
        // message.
        if (IsLoadingRoots && RootsError is null) return;
        IsLoadingRoots = true;
        RootsError = null;
        OnChanged?.Invoke();
    }

    /// <summary>Commits a completed roots load, replacing any prior snapshot.</summary>
    public void SetRoots(System.Collections.Generic.List<Resource> roots, bool hasMore = false, int rawMaxResourceId = 0)
    {
        // SortByName is applied to the incoming page only; KnownResourceCount is reset to this
        // load's size rather than added to.
        Roots = SortByName(roots);
        RootsHasMore = hasMore;
        RootsCursor = rawMaxResourceId;
        // Counts the list as passed, including rows without a Guid, which RegisterKnown skips.
        KnownResourceCount = roots.Count;
        RegisterKnown(roots);
        IsLoadingRoots = false;
        RootsError = null;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Appends one cursor page, removing rows that already crossed a page
    /// boundary before merging by name. The cursor advances independently of
    /// how many rows were visible, as filtering would otherwise retrieve the
    /// same page forever.
    /// </summary>
    public void AppendRoots(System.Collections.Generic.List<Resource> visibleRoots, bool hasMore, int rawMaxResourceId)
    {
        System.ArgumentNullException.ThrowIfNull(visibleRoots);
        if (Roots is null)
        {
            SetRoots(visibleRoots, hasMore, rawMaxResourceId);
            return;
        }
        // A page whose raw max id does not pass the committed cursor is treated as stale: paging
        // stops and the cursor is left alone. Roots is replaced with a copy so bindings comparing
        // by reference still see a change.
        if (rawMaxResourceId <= RootsCursor)
        {
            // A stale response must never regress the committed cursor.
            RootsHasMore = false;
            // A fresh list instance, with the same contents, lets reference-comparing consumers
            // notice the HasMore flip.
            Roots = Roots.ToList();
            OnChanged?.Invoke();
            return;
        }
        // Incoming rows whose Guid is already held are dropped; rows without a Guid are always
        // kept, since they can't be matched.
        var incoming = Deduplicate(visibleRoots, Roots);
        Roots = Merge(Roots, SortByName(incoming));
        // The cursor takes the raw max id rather than anything derived from visibleRoots, so a
        // page filtered down to zero rows still moves paging forward.
        RootsCursor = rawMaxResourceId;
        RootsHasMore = hasMore;
        // Only rows that survived deduplication are counted, so a row repeated across two pages is
        // counted once.
        KnownResourceCount += incoming.Count;
        RegisterKnown(incoming);
        OnChanged?.Invoke();
    }

    static System.Collections.Generic.List<Resource> Deduplicate(
        System.Collections.Generic.List<Resource> incoming,
        System.Collections.Generic.List<Resource> held)
    {
        var seen = new System.Collections.Generic.HashSet<System.Guid>(held.Count);
        foreach (var resource in held)
            if (resource.ResourceGuid is { } guid)
                seen.Add(guid);
        // seen.Add returns false for a Guid already present, which also drops duplicates within
        // the incoming page itself, not just those already held.
        return [.. incoming.Where(r => r.ResourceGuid is not { } guid || seen.Add(guid))];
    }

    /// <summary>
    /// Both inputs must already be name-sorted; the result is their ordered union. Ties take the
    /// left (held) row first, so existing rows keep their place ahead of new ones with the same
    /// name.
    /// </summary>
    static System.Collections.Generic.List<Resource> Merge(
        System.Collections.Generic.List<Resource> left,
        System.Collections.Generic.List<Resource> right)
    {
        // Even with nothing to merge a new list is returned, so Roots is never the same instance
        // before and after an append.
        if (right.Count == 0)
            return [.. left];
        var merged = new System.Collections.Generic.List<Resource>(left.Count + right.Count);
        var i = 0; var j = 0;
        while (i < left.Count && j < right.Count)
            merged.Add(string.Compare(left[i].Name, right[j].Name, System.StringComparison.OrdinalIgnoreCase) <= 0 ? left[i++] : right[j++]);
        while (i < left.Count) merged.Add(left[i++]);
        while (j < right.Count) merged.Add(right[j++]);
        return merged;
    }

    void ResetRootPaging()
    {
        RootsHasMore = false;
        RootsCursor  = 0;
    }

    /// <summary>Clears the last search, so a scope change back to its cached root listing doesn't replay its results.</summary>
    void ResetSearch()
    {
        SearchTerm      = string.Empty;
        SearchResults   = null;
        SearchTruncated = false;
        SearchFailed    = false;
        IsSearching     = false;
    }

    public System.Collections.Generic.List<Resource> SearchResults { get; private set; }
    public bool IsSearching { get; private set; }

    /// <summary>True when the last search couldn't run, as opposed to running and matching nothing.</summary>
    public bool SearchFailed { get; private set; }

    /// <summary>True when <see cref="SearchResults"/> hit the fetch cap — more resources in scope match than the list carries.</summary>
    public bool SearchTruncated { get; private set; }

    /// <summary>Total matches in scope; meaningful only when <see cref="SearchTruncated"/>, which says matches beyond the fetched page exist.</summary>
    public int SearchMatchCount { get; private set; }

    /// <summary>
    /// A search begins: the filter text replaces any shown results until a
    /// result set arrives, so a no-match pattern reads as "no match" rather
    /// than as a narrowed tree.
    /// </summary>
    public void BeginSearch(string term)
    {
        SearchTerm      = term ?? string.Empty;
        IsSearching     = true;
        SearchResults   = null;
        SearchMatchCount = 0;
        SearchTruncated = false;
        SearchFailed    = false;
        OnChanged?.Invoke();
    }

    /// <summary>Publishes an in-scope result set.</summary>
    public void SetSearchResults(System.Collections.Generic.List<Resource> results, bool truncated = false, int matchCount = 0)
    {
        SearchResults    = results;
        // A null result set reports zero matches and never truncated, whatever the caller passes.
        SearchMatchCount = results is null ? 0 : matchCount; // a publication clearing the set can't claim matches
        SearchTruncated  = truncated && results is not null;
        SearchFailed     = false;
        IsSearching      = false;
        OnChanged?.Invoke();
    }

    /// <summary>Marks the running search as failed-without-result — distinct
    /// from "matched 0" — so the rail shows an error rather than an empty
    /// result set that wouldn't distinguish unavailability from no match.</summary>
    public void SetSearchFailed()
    {
        SearchResults    = null;
        SearchMatchCount = 0;
        SearchTruncated  = false;
        SearchFailed     = true;
        IsSearching      = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Ensures a resource is included in the loaded roots. Used when the user
    /// selects a resource that wasn't in the loaded scope.
    /// Name-sorted. No-op if the resource is already loaded or no roots are loaded.
    /// </summary>
    public void EnsureRootPresent(Resource root)
    {
        System.ArgumentNullException.ThrowIfNull(root);
        if (Roots is null) return; // tree not loaded; nothing to do
        // A root without a Guid is always appended, since presence can only be tested by Guid.
        if (root.ResourceGuid is { } g && Roots.Any(r => r.ResourceGuid == g)) return;
        // Re-sorts the whole list rather than inserting, keeping Roots in name order for later
        // Merge calls.
        Roots = SortByName([.. Roots, root]);
        KnownResourceCount++;
        RegisterKnown(new[] { root });
        OnChanged?.Invoke();
    }

    static System.Collections.Generic.List<Resource> SortByName(System.Collections.Generic.List<Resource> roots)
        => ResourceOrder.ByName(roots);

    public void SetRootsError(string message)
    {
        // A blank message falls back to a default so HasRootsError always has text to show.
        RootsError = string.IsNullOrWhiteSpace(message) ? "Couldn't load resources." : message;
        // Paging is reset so a retry starts from the first page.
        ResetRootPaging();
        ResetSearch();
        IsLoadingRoots = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Called when new resources are discovered or loaded (e.g. lazy subtree expansion).
    /// Increments the known resource count.
    /// </summary>
    /// <param name="count">Number of newly discovered resources (may be 0).</param>
    public void AddDiscovered(int count)
    {
        // Zero or negative counts are ignored and don't raise OnChanged.
        if (count <= 0) return;
        KnownResourceCount += count;
        OnChanged?.Invoke();
    }


    /// <summary>
    /// Called when a resource on the Details page is modified (specification applied, upgraded, etc.).
    /// Bumps RowRenderVersion so the tree's rows re-render, and
    /// triggers UI refresh so the tree immediately reflects the update.
    /// </summary>
    public void NotifyChanged()
    {
        RowRenderVersion++;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Drops the loaded roots, paging, search and known-by-Guid index so the
    /// next load re-fetches them; expansion and selection are kept.
    /// </summary>
    public void InvalidateRoots()
    {
        Roots = null;
        KnownResourceCount = 0;
        RootsError = null;
        ResetRootPaging();
        ResetSearch();
        _knownByGuid.Clear();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Called when the active user/tenant changes (login, logout, or tenant switch).
    /// Drops every resource that belonged to the old tenant — the loaded
    /// roots, the known-by-Guid index, expansion state — and clears the
    /// current selection so a subsequent reload starts from a clean state.
    /// </summary>
    public void ResetForTenantChange()
    {
        Roots = null;
        RootsError = null;
        ResetRootPaging();
        ResetSearch();
        KnownResourceCount = 0;
        _knownByGuid.Clear();
        _filterResources.Clear();
        RowRenderVersion++; // the working-set snapshot changed
        ExpandedGuids = null;
        Current = null;
        Selected = null;
        SelectedFacet = null;
        IsLoadingDetails = false;
        RowBadges = null;
        // RowBadges is cleared but the refresher and row behaviour are kept.
        FilterVersion++; // invalidate host caches across the tenant change
        OnChanged?.Invoke();
    }

    /// <summary>Stores the host's expansion snapshot, or <c>null</c> when it has none.</summary>
    public void SetExpandedGuids(System.Collections.Generic.HashSet<System.Guid> guids)
    {
        ExpandedGuids = guids;
        OnChanged?.Invoke();
    }

    public void Select(Resource resource, bool loading)
    {
        Select(resource, loading, (string)null);
    }

    /// <summary>
    /// Selects a resource, optionally choosing the facet to show. <paramref name="facet"/>
    /// is an identifier, deliberately not typed here: this layer stays
    /// domain-agnostic and never names a type's facets.
    /// </summary>
    public void Select(Resource resource, bool loading, string facet)
    {
        System.ArgumentNullException.ThrowIfNull(resource);
        Selected = resource;
        Current  = resource;
        SelectedFacet = facet;
        IsLoadingDetails = loading;
        OnChanged?.Invoke();
    }

    public void DetailsLoaded()
    {
        IsLoadingDetails = false;
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Closes the detail view: clears the selection, its facet and the
    /// loading flag. No-op when nothing is selected, chosen or loading.
    /// </summary>
    public void CloseDetail()
    {
        if (Selected is null && !IsLoadingDetails && SelectedFacet is null) return;
        Selected = null;
        SelectedFacet = null;
        IsLoadingDetails = false;
        OnChanged?.Invoke();
    }

    internal static bool ScopeEquals(
        System.Collections.Generic.IReadOnlyList<int> a,
        System.Collections.Generic.IReadOnlyList<int> b)
        => a is not null && b is not null
            ? System.Linq.Enumerable.SequenceEqual(a, b)
            : ReferenceEquals(a, b);

    /// <summary>Database-identity index (by Guid) for lookup of root-level and discovered resources.</summary>
    readonly System.Collections.Generic.Dictionary<System.Guid, Resource> _knownByGuid = new();
}

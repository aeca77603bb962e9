using Alvavan.Shared.Logging;
using Microsoft.Extensions.Options;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// The data half of the Resource tab (MODULES_SPEC §6.1) — everything the screen
/// needs that isn't presentation: load the root set, expand a subtree lazily,
/// resolve the rail's filter scope, search, and keep the detail panel's data in
/// sync with the current selection. Rendering and navigation live in the
/// consuming screen's .razor; branding-specific chrome (header, sub-toolbar,
/// search) stays in the screen's markup too.
/// </summary>
public sealed class ResourceTreeController : IDisposable
{
    /// <summary>
    /// Upper bound on fetches per badge refresh while roots reloads keep moving the generation.
    /// </summary>
    private const int BadgeRefreshAttempts = 3;

    private readonly ResourceTreeState _state;
    private readonly IEstateService _estate;
    private readonly ReferenceDataCache _refCache;
    private readonly ITreeTenantContext _activeTenant;
    private readonly ITreeNotifier _notifier;
    private readonly IAfLogger<ResourceTreeController> _logger;

    /// <summary>
    /// One in-flight roots load, shared by every caller — equal
    /// <see cref="_rootsLoadScope"/> references dedupe concurrent EnsureRootsLoadedAsync
    /// calls into it instead of racing parallel fetches. <see cref="ReloadRootsAsync"/>
    /// bumps <see cref="_rootsGeneration"/>, cancels <see cref="_rootsCts"/>, and
    /// starts a replacement load; the cancelled loser checks its generation,
    /// restores the singleflight state only if it still owns it, and returns
    /// without touching roots.
    /// </summary>
    private Task? _rootsLoad;
    private IReadOnlyList<int>? _rootsLoadScope;
    private bool _rootsLoadInFlight;
    private int _rootsGeneration;
    private CancellationTokenSource? _rootsCts;
    /// Overall deadline on a roots load/reload — from the Api config, so a very
    /// slow tenant isn't misreported as a failed load.
    private readonly TimeSpan _rootsLoadTimeout;

    private CancellationTokenSource? _detailCts;

    /// The in-flight rail-scope resolve, keyed by the filter version it was started for.
    private Task? _railScopeResolve;
    private bool _railScopeResolveInFlight;
    /// <summary>
    /// -1 matches no filter version, so the first call always starts a resolve.
    /// </summary>
    private int _railScopeResolveVersion = -1;

    /// Page size for child loads; null leaves it to the loader.
    public static readonly int? ChildPageSize;

    private bool _rootsPageInFlight;

    /// Cancels an in-flight <see cref="SearchAsync"/> when a newer search starts
    /// or the session is torn down, so a stale catalogue fetch / search-query
    /// chain can never splice into the current tenant's results after a switch.
    /// <see cref="_searchGeneration"/> is the second fence for the narrow window
    /// where the cancelled request already returned a value.
    private CancellationTokenSource? _searchCts;
    /// Server cap on a search query.
    private const int SearchResultLimit = 100;
    private int _searchGeneration;

    public ReferenceDataCache RefCache => _refCache;

    public ResourceTreeController(ResourceTreeState state,
                                  IEstateService estate,
                                  ReferenceDataCache refCache,
                                  ITreeTenantContext activeTenant,
                                  ITreeNotifier notifier,
                                  Microsoft.Extensions.Options.IOptions<prineVio.Contracts.ApiConfiguration> apiConfig,
                                  IAfLogger<ResourceTreeController> logger)
    {
        _state = state;
        _estate = estate;
        _refCache = refCache;
        _activeTenant = activeTenant;
        _notifier = notifier;
        _logger = logger;
        var seconds = apiConfig.Value.ResourceTreeTimeoutSeconds;
        // A zero or negative setting falls back to 120 seconds; 0 gives a two-minute deadline.
        _rootsLoadTimeout = TimeSpan.FromSeconds(seconds > 0 ? seconds : 120);
        _activeTenant.OnChange += OnActiveTenantChanged;
    }

    private void OnActiveTenantChanged()
    {
        // Retire every in-flight load and search; tenant-scoped client data is
        // reset only once a new tenant is active.
        CancelRootsLoad();
        CancelSearch();
        // Dropping the singleflight state makes the next EnsureRootsLoadedAsync start a fresh load
        // instead of joining one for the old tenant.
        _rootsLoad = null;
        _rootsLoadScope = null;
        _rootsLoadInFlight = false;
        if (_activeTenant.TenantGuid is not null)
        {
            _state.ResetForTenantChange();
            // Badges are fetched per tenant cache scope, so they are fetched again once the new
            // tenant is set.
            _ = RefreshRowBadgesAsync();
        }
    }

    /// <summary>
    /// Retires the current roots-load attempt: bumps the generation (a finishing
    /// loser then can't touch the newer load's singleflight state) and cancels
    /// and disposes its timeout CTS.
    /// </summary>
    private void CancelRootsLoad()
    {
        // The bump comes before the cancel, so the cancelled load's catch already sees a newer
        // generation and shows no timeout error.
        Interlocked.Increment(ref _rootsGeneration);
        _rootsCts?.Cancel();
        _rootsCts?.Dispose();
        _rootsCts = null;
    }

    public void Dispose()
    {
        // Unsubscribing first stops a tenant change during teardown from starting new loads.
        _activeTenant.OnChange -= OnActiveTenantChanged;
        // Drop the roots-load timeout timer / linked CTS (leak otherwise if a
        // consumer disposes while a load is in flight) and cancel the load.
        CancelRootsLoad();
        // Likewise the detail loader's per-selection CTS (one is live while a
        // facet fetch is in flight) and the search CTS — otherwise an in-flight
        // call against a torn-down view keeps driving the callbacks below.
        _detailCts?.Cancel();
        _detailCts?.Dispose();
        _detailCts = null;
        CancelSearch();
    }

    /// <summary>
    /// Filter-browse mode for the scoped screens (Sessions/Groups): scope the
    /// panel to the given resource types, open the rail, and arm the filter mode.
    /// </summary>
    public async Task EnterFilterModeAsync(string title, params string[] otelTypeNames)
    {
        await _refCache.EnsureLoadedAsync();
        // Names the catalogue doesn't know are dropped.
        var ids = otelTypeNames
            .Select(n => _refCache.GetResourceTypeByName(n)?.Id)
            .OfType<int>()
            .ToList();
        // An empty id list becomes null rather than an empty scope.
        _state.ConfigureScope(title, ids.Count > 0 ? ids : null);
        _state.SetMode(ResourceRailMode.Filter);
        _state.SetFilterKind(RailFilterKind.Scope);
        _state.SetAllowedTypes(null);
        _state.ClearFilters();
        _state.ClearRowBehaviour();
        _state.EnsureRailOpen();
    }

    /// <summary>
    /// Selection-mode for the consuming screens' "+ Assign resources" dialogs
    /// (MODULES_SPEC §6.1.1a/b/c): the same panel, re-purposed — scoped to the
    /// panel's own resource types, with a checkbox per scope-typed resource.
    /// </summary>
    public async Task EnterSelectionModeAsync(string title, params string[] otelTypeNames)
    {
        await EnterFilterModeAsync(title, otelTypeNames);
        // Filter mode is entered first for its scope and reset, then the kind is switched to
        // Selection.
        _state.SetFilterKind(RailFilterKind.Selection);
    }

    /// <summary>
    /// Resolves the rail's filter scope when the state marks it stale (or when
    /// forced). Concurrent calls for the same filter version share one resolve.
    /// </summary>
    public Task EnsureRailScopeResolvedAsync(bool force = false)
    {
        if (!force && !_state.RailScopeIsStale)
        {
            return Task.CompletedTask;
        }
        var version = _state.FilterVersion;
        // Callers for the same filter version share the running resolve; a forced call always
        // starts a new one.
        if (!force && _railScopeResolveInFlight && _railScopeResolveVersion == version)
        {
            return _railScopeResolve ?? Task.CompletedTask;
        }
        _railScopeResolveVersion = version;
        _railScopeResolveInFlight = true;
        return _railScopeResolve = ResolveRailScopeAsync(version);
    }

    public Task SetIncludeChildrenAsync(bool include)
    {
        _state.SetIncludeChildren(include);
        return EnsureRailScopeResolvedAsync();
    }

    public Task SetFilterToAsync(Resource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        _state.ClearFilters();
        _state.AddFilter(resource);
        return EnsureRailScopeResolvedAsync();
    }

    /// <summary>
    /// Builds the rail scope for the given filter version: unfiltered when
    /// nothing is selected, the selection itself for selection mode or when
    /// children are excluded, otherwise the selection plus its descendants.
    /// A scope is only applied while its version is still the state's.
    /// </summary>
    private async Task ResolveRailScopeAsync(int version)
    {
        try
        {
            var selected = _state.FilterResources.ToList();
            if (selected.Count == 0)
            {
                Apply(RailScope.UnfilteredAt(version));
                return;
            }
            var exact = selected
                .Select(r => new ResourceRef(r.ResourceId, r.ResourceGuid ?? Guid.Empty))
                .ToList();
            // Selection mode ignores IncludeChildren, so only the picked resources form the scope.
            if (_state.FilterKind == RailFilterKind.Selection || !_state.IncludeChildren)
            {
                Apply(RailScope.Of(exact, false, null, version));
                return;
            }
            // Resources without a guid contribute no descendants. They are covered only by the
            // exact refs unioned in below.
            var guids = selected
                .Where(r => r.ResourceGuid.HasValue)
                .Select(r => r.ResourceGuid!.Value)
                .ToList();
            _state.BeginResolvingRailScope();
            try
            {
                var descendants = await _estate.GetDescendantRefsAsync(guids);
                // The set union keeps each ref once when a selected resource also comes back among
                // the descendants.
                var refs = new HashSet<ResourceRef>(descendants);
                foreach (var r in exact)
                {
                    refs.Add(r);
                }
                Apply(RailScope.Of(refs, true, null, version));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Couldn't resolve the rail filter's descendants for {Count} selected resource(s); scoping to the selection only.", guids.Count);
                Apply(RailScope.Of(exact, false, "We couldn't include children in the filter. Showing the selected resources only.", version));
            }
        }
        finally
        {
            // A resolve started after this one owns the in-flight flag, so only the latest-started
            // resolve may lower it.
            if (_railScopeResolveVersion == version)
            {
                _railScopeResolveInFlight = false;
            }
        }

        void Apply(RailScope scope)
        {
            // A resolve that finishes after the filters changed discards its scope; the resolve
            // for the newer version applies its own.
            if (version == _state.FilterVersion)
            {
                _state.SetRailScope(scope);
            }
        }
    }

    /// <summary>
    /// Opens the selection panel with a custom root scope and an optional per-row
    /// click handler, for non-radio-filter selection dialogs.
    /// </summary>
    public void EnterScopedSelectMode(
        string title,
        IReadOnlyCollection<int> allowedTypeIds,
        Func<Resource, Task>? onRowClick = null,
        object? rowAction = null,
        Func<Resource, bool>? canSelectRow = null,
        IReadOnlyList<int>? rootTypeIds = null)
    {
        _state.ConfigureScope(title, rootTypeIds);
        // Scoped selection runs in Detail mode, not Filter mode.
        _state.SetMode(ResourceRailMode.Detail);
        _state.SetAllowedTypes(allowedTypeIds);
        _state.ClearFilters();
        _state.SetRowBehaviour(rowAction, onRowClick, canSelectRow, null);
        // Clears both the badges and their refresher, so RefreshRowBadgesAsync does nothing until
        // UseIssueRollupBadges runs again.
        _state.SetRowBadges(null, null);
        _state.EnsureRailOpen();
    }

    /// <summary>
    /// Opens the rail in filter-browse mode with an explicit set of filterable
    /// types and, optionally, an explicit set of root types — the
    /// Assets/Configurations page filter (MODULES_SPEC fa §4.6), where scope
    /// and filters are deliberately different-but-overlapping sets.
    /// </summary>
    public async Task EnterFilterModeScopedAsync(string title, string[] allowedTypeNames, string[]? rootTypeNames = null)
    {
        await _refCache.EnsureLoadedAsync();
        var ids = allowedTypeNames
            .Select(n => _refCache.GetResourceTypeByName(n)?.Id)
            .OfType<int>()
            .ToList();
        // Omitted root names yield a null scope, the same as names that are all unknown.
        var rootIds = (rootTypeNames ?? Array.Empty<string>())
            .Select(n => _refCache.GetResourceTypeByName(n)?.Id)
            .OfType<int>()
            .ToList();
        _state.ConfigureScope(title, rootIds.Count > 0 ? rootIds : null);
        _state.SetMode(ResourceRailMode.Filter);
        _state.SetFilterKind(RailFilterKind.Scope);
        _state.SetAllowedTypes(ids.Count > 0 ? ids : null);
        _state.ClearFilters();
        _state.ClearRowBehaviour();
        _state.EnsureRailOpen();
    }

    public void ExitFilterMode()
    {
        _state.SetMode(ResourceRailMode.Detail);
        _state.SetFilterKind(RailFilterKind.Scope);
        _state.ClearFilters();
        _state.ClearRowBehaviour();
        _state.SetAllowedTypes(null);
        _state.MarkRailUnavailable();
    }

    /// <summary>
    /// Ensures the root set is present, in flight, or in a terminal error state.
    /// Callers fire-and-forget (the rail branches on
    /// <see cref="ResourceTreeState.Roots"/>); concurrent calls share one load
    /// only while the requested <see cref="ResourceTreeState.ScopeTypeIds"/>
    /// reference is unchanged — a re-pinned scope needs a fresh load.
    /// </summary>
    public Task EnsureRootsLoadedAsync()
    {
        // With roots or an error already held, nothing loads, so a failed load isn't retried on
        // every call. ReloadRootsAsync is the path that loads again.
        if (_state.Roots is not null || _state.HasRootsError)
        {
            return Task.CompletedTask;
        }
        // Joins the running load only while the scope it was started for equals the current one; a
        // re-pinned scope starts a new load.
        if (_rootsLoadInFlight && ResourceTreeState.ScopeEquals(_rootsLoadScope, _state.ScopeTypeIds))
        {
            var inFlight = _rootsLoad;
            return inFlight is null || inFlight.IsCompleted ? Task.CompletedTask : inFlight;
        }
        // Reuses a load still running for the same scope even when the in-flight flag is already
        // down; anything else starts a fresh load.
        var existing = _rootsLoad;
        return existing is not null && !existing.IsCompleted
            && ResourceTreeState.ScopeEquals(_rootsLoadScope, _state.ScopeTypeIds)
            ? existing
            : StartRootsLoad(forceRefresh: false);
    }

    public Task ReloadRootsAsync()
    {
        // Invalidating first stops concurrent EnsureRootsLoadedAsync calls from treating the old
        // set as present.
        _state.InvalidateRoots();
        var load = StartRootsLoad(forceRefresh: true);
        // The badge refresh is forced together with the forced roots fetch. Its task is discarded
        // because RefreshRowBadgesAsync catches its own failures.
        _ = RefreshRowBadgesAsync(force: true);
        return load;
    }

    private Task StartRootsLoad(bool forceRefresh)
    {
        // The scope is recorded by reference at start, so later EnsureRootsLoadedAsync calls can
        // tell whether this load still serves the current scope.
        _rootsLoadScope = _state.ScopeTypeIds;
        _rootsLoadInFlight = true;
        return _rootsLoad = LoadRootsAsync(forceRefresh);
    }

    private async Task LoadRootsAsync(bool forceRefresh)
    {
        // Starting a load retires the previous one here, so the generation captured next already
        // includes this load's own bump, and any older load sees a mismatch from now on.
        CancelRootsLoad();
        var generation = _rootsGeneration;
        // Stored in the field so a later load, a tenant change or Dispose can cancel and dispose
        // it. With ResourceTreeTimeoutSeconds at 30, the fetch is cancelled after 30 s.
        var cts = _rootsCts = new CancellationTokenSource(_rootsLoadTimeout);
        var ct = cts.Token;
        _state.BeginLoadingRoots();
        // The singleflight guard covers EnsureRootsLoadedAsync only. An explicit
        // ReloadRootsAsync is never blocked by another in-flight load. Overlapped
        // loads race, but the generation guard below means only the newest one
        // mutates state — converged duplicates, not corruption.
        try
        {
            // Wait for the tenant's hydration before fetching.
            await _activeTenant.EnsureHydratedAsync();
            var page = await _estate.GetTreeRootsAsync(_state.ScopeTypeIds, _activeTenant.TenantCacheScope, forceRefresh, 0, ct);
            if (generation == _rootsGeneration)
            {
                // A stale load must not clobber the settled state with roots of
                // an old scope — only its finally-block singleflight clear runs.
                // Rows are visibility-filtered here; the cursor comes from the
                // RAW page, never from the visibility-filtered subset.
                _state.SetRoots(
                    page.Items.Where(ResourceTreeLoader.IsVisibleInTree).ToList(),
                    page.Truncated,
                    MaxRawResourceId(page.Items));
            }
        }
        catch (OperationCanceledException)
        {
            // Only OUR timeout expiring is "timed out" — a newer reload (or a
            // dispose) cancelling us must not present a spurious error over a
            // load that is about to succeed.
            if (generation == _rootsGeneration)
            {
                _state.SetRootsError("Loading resources timed out. Try again.");
            }
        }
        catch (Exception)
        {
            if (generation == _rootsGeneration)
            {
                _state.SetRootsError("We couldn't load resources. Try again.");
            }
        }
        finally
        {
            // Only the load that still owns the generation clears the in-flight flag and disposes
            // its CTS. A retired load's CTS was already cancelled and disposed by CancelRootsLoad,
            // and the flag now belongs to the newer load.
            if (generation == _rootsGeneration)
            {
                _rootsLoadInFlight = false;
                cts.Dispose();
                _rootsCts = null;
            }
        }
    }

    /// <summary>
    /// Loads one node's children on first expand (LAZY_LOADING_DESIGN §4) and
    /// registers every known resource they carry in the cross-tree catalogue.
    /// Returns the number of children added so the caller can announce empty results.
    /// </summary>
    public async Task<int> ExpandAsync(Resource resource)
    {
        try
        {
            var loaded = await ResourceTreeLoader.LoadChildrenAsync(_estate, resource, null, default,
                _state.ShowRemoved, ChildPageSize, _refCache);
            // The whole child list is registered, not just the newly loaded rows.
            _state.RegisterKnown(resource.Children);
            _state.AddDiscovered(loaded);
            return loaded;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load children for {Guid}", resource.ResourceGuid);
            _notifier.Error("Could not load children. Try again.");
            return 0;
        }
    }

    /// <summary>
    /// Fetches the next page of a node's children (LAZY_LOADING_DESIGN §6 behind
    /// "show more children"), appending in place. <c>0</c> means empty page —
    /// the caller announces it.
    /// </summary>
    public async Task<int> LoadMoreAsync(Resource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        try
        {
            var loaded = await ResourceTreeLoader.LoadMoreChildrenAsync(
                _estate, resource, resource.Children.Count, null, default,
                _state.ShowRemoved, ChildPageSize, _refCache);
            _state.RegisterKnown(resource.Children);
            _state.AddDiscovered(loaded);
            // Children are appended in place on the held node, so the state is told to re-render.
            _state.NotifyChanged();
            return loaded;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load more children for {Guid}", resource.ResourceGuid);
            _notifier.Error("Could not load more. Try again.");
            return 0;
        }
    }

    /// <summary>
    /// The next page of the root set ("Show more").
    /// <para>Returns the count of appended visible rows; 0 at the end of the
    /// data, for a page whose rows were all filtered out (announced when
    /// <paramref name="announceEmptyPage"/> is set and more pages remain), or
    /// when the roots were reloaded or re-scoped while the page was in flight.</para>
    /// </summary>
    public async Task<int> LoadMoreRootsAsync(bool announceEmptyPage = true)
    {
        // A second click while a page is in flight returns 0 rather than requesting the same
        // cursor twice.
        if (!_state.RootsHasMore || _rootsPageInFlight)
        {
            return 0;
        }
        _rootsPageInFlight = true;
        // Generation and scope are captured before the await, to detect a reload or re-scope that
        // lands while the page is in flight.
        var generation = _rootsGeneration;
        var scope = _state.ScopeTypeIds;
        // This CTS only bounds how long the page may take. A reload or re-scope during the fetch
        // is caught by the checks after it, not by cancellation.
        using var cts = new CancellationTokenSource(_rootsLoadTimeout);
        try
        {
            // The cursor MUST be read fresh here: the roots may have been replaced
            // since the click. A click-time capture would request the old
            // next-page's rows and either duplicate roots or end the walk early.
            var page = await _estate.GetTreeRootsAsync(scope, _activeTenant.TenantCacheScope, false, _state.RootsCursor, cts.Token);
            // ReferenceEquals rather than ScopeEquals: any re-pin of the scope, even to equal
            // contents, drops this page, because the roots it would extend may have been replaced.
            if (generation != _rootsGeneration || !ReferenceEquals(scope, _state.ScopeTypeIds))
            {
                return 0;   // cancelled, or the scope changed while we awaited
            }
            var visible = page.Items.Where(ResourceTreeLoader.IsVisibleInTree).ToList();
            // Cursor from the raw page, hidden-only pages included — NOT max(visible).
            _state.AppendRoots(
                visible,
                page.Truncated,
                MaxRawResourceId(page.Items));
            // The hint appears only when more pages remain; an empty last page ends quietly.
            if (announceEmptyPage && visible.Count == 0 && _state.RootsHasMore)
            {
                _notifier.Info("Nothing to show on that page. Select 'show more' again.");
            }
            return visible.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load more roots");
            _notifier.Error("Could not load more. Try again.");
            return 0;
        }
        finally
        {
            _rootsPageInFlight = false;
        }
    }

    /// The highest resource id on a raw (unfiltered) page — the next page's cursor; 0 for an empty page.
    private static int MaxRawResourceId(IReadOnlyList<Resource> rawPage)
    {
        // Example: raw ids 10, 42 and 17, with 42 hidden, give a cursor of 42, so the hidden row
        // isn't fetched again. An empty page gives 0.
        var max = 0;
        foreach (var row in rawPage)
        {
            if (row.ResourceId > max)
            {
                max = row.ResourceId;
            }
        }
        return max;
    }

    /// <summary>
    /// State-driven search (MODULES_SPEC §6.1.3): debounce is the consuming
    /// screen's job; here a superseded search is cancelled before its results
    /// or failure can land, and an empty term clears the overlay.
    /// <para>
    /// Limited at <see cref="SearchResultLimit"/> and type-filtered to the
    /// panel's tree-visible types, narrowed to
    /// <see cref="ResourceTreeState.AllowedTypeIds"/> when a restriction is
    /// active (selection/filter dialogs).
    /// </para>
    /// </summary>
    public async Task SearchAsync(string term)
    {
        // Flights against the outgoing view (e.g. the previous tenant) must
        // not splice into the new one.
        var generation = CancelSearch();
        // The empty-term exit runs after CancelSearch, so an older search can't land over the
        // cleared overlay.
        if (string.IsNullOrWhiteSpace(term))
        {
            _state.SetSearchResults(null, false, 0);
            return;
        }
        // Published before the first await so a newer search or a tenant change can cancel this
        // one.
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        _state.BeginSearch(term);
        try
        {
            // The catalogue must be loaded before searching, or no resource
            // would be classified as a container.
            await ResourceTreeLoader.EnsureCatalogueAsync(_refCache, cts.Token);
            var result = await ResourceTreeLoader.SearchAndSpliceAsync(
                _estate, term, SearchTypeFilter(), SearchResultLimit,
                cts.Token,
                ex => _logger.LogError(ex, "Ancestor chains failed for search term {Term}", term));
            // A request that completed after being superseded drops its results here.
            if (generation == Volatile.Read(ref _searchGeneration))
            {
                _state.SetSearchResults(result.Forest, result.Truncated, result.MatchCount);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Superseded: the generation has moved on (or we're disposing) — no
            // result, no failure surface.
        }
        catch (Exception ex)
        {
            // An OperationCanceledException that didn't come from this search's token also lands
            // here and is reported as a failure.
            _logger.LogError(ex, "Resource search failed for term {Term}", term);
            if (generation == Volatile.Read(ref _searchGeneration))
            {
                _state.SetSearchFailed();
                _notifier.Error("Search failed. Try again.");
            }
        }
        finally
        {
            // A newer search may already have replaced the field, so it is cleared only if still
            // ours. The CTS is disposed here in every case, since CancelSearch cancels without
            // disposing.
            if (ReferenceEquals(_searchCts, cts))
            {
                _searchCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Retires the in-flight search: cancels its token and bumps the generation
    /// so a request that already returned can't land. Returns the new generation.
    /// </summary>
    private int CancelSearch()
    {
        // Cancel only; the owning SearchAsync disposes the CTS in its finally.
        _searchCts?.Cancel();
        _searchCts = null;
        return Interlocked.Increment(ref _searchGeneration);
    }

    /// <summary>
    /// The type subset the rail's search is restricted to: its tree-visible
    /// types, or — when an allow-list is active — the allowed types plus their
    /// containment ancestors, intersected with the tree-visible set. Null (no
    /// restriction) only if the catalogue can't be resolved.
    /// </summary>
    private IReadOnlyList<int>? SearchTypeFilter()
    {
        var treeVisible = ResourceTreeLoader.TreeVisibleTypeIds(_refCache);
        var allowed = _state.AllowedTypeIds;
        // A null or empty allow-list applies no narrowing beyond tree visibility.
        if (allowed is null or { Count: 0 })
        {
            return treeVisible;
        }
        // Example: allowed {5}, containment ancestors of 5 = {2, 1}, tree-visible {1, 2, 3, 5}
        // gives {1, 2, 5}.
        var expanded = new HashSet<int>();
        foreach (var typeId in allowed)
        {
            expanded.Add(typeId);
            foreach (var ancestorType in _refCache.GetContainmentAncestorTypeIds(typeId))
            {
                expanded.Add(ancestorType);
            }
        }
        if (treeVisible is not null)
        {
            // With no tree-visible set, the expanded allow-list is used as it stands.
            expanded.IntersectWith(treeVisible);
        }
        // An empty intersection falls back to the tree-visible set.
        return expanded.Count > 0 ? [.. expanded] : treeVisible;
    }

    /// <summary>
    /// Tap/Enter on a row. A row the state's <see cref="ResourceTreeState.CanSelectRow"/>
    /// rejects is ignored; re-clicking the current row re-selects it; otherwise
    /// the detail panel closes, the row becomes current, and the row-click
    /// handler (if any) runs.
    /// </summary>
    public async Task HandleRowClickAsync(Resource resource)
    {
        if (resource is null)
        {
            return;
        }
        // With no predicate, every row can be selected.
        var canSelect = _state.CanSelectRow;
        if (canSelect is not null && !canSelect(resource))
        {
            return;
        }
        // Re-clicking the current row goes straight to SelectAsync, skipping CloseDetail and the
        // row-click handler.
        if (_state.IsCurrent(resource))
        {
            await SelectAsync(resource);
            return;
        }
        _state.CloseDetail();
        _state.SetCurrent(resource);
        if (_state.OnRowClick is not null)
        {
            await _state.OnRowClick(resource);
        }
    }

    private bool IsRootCandidate(Resource candidate)
    {
        var scope = _state.ScopeTypeIds;
        // Without a root scope, only parentless resources count as roots. With one, the resource's
        // type must be in it, so a resource with no type never qualifies.
        if (scope is null or { Count: 0 })
        {
            return candidate.ParentResourceGuid is null;
        }

        return candidate.ResourceTypeId is { } typeId && scope.Contains(typeId);
    }

    /// <summary>
    /// Sets the current resource and, for a Store Resource (has a resource
    /// guid), fetches its facet summary.
    /// </summary>
    /// <param name="resource">The current resource.</param>
    public Task SelectAsync(Resource? resource) => SelectAsync(resource, null);

    /// <summary>
    /// Sets the current resource (and optional facet focus) and, for a Store
    /// Resource (has a resource guid), fetches its facet summary.
    /// </summary>
    /// <param name="resource">The current resource.</param>
    /// <param name="facet">The facet the detail card should highlight, or <c>null</c> for none.</param>
    public async Task SelectAsync(Resource? resource, string? facet)
    {
        if (resource is null)
        {
            return;
        }
        // A store resource without a guid is selected, but no facet summary is fetched.
        var isStoreResource = resource.IsStoreResource && resource.ResourceGuid is not null;
        _state.Select(resource, isStoreResource, facet);
        if (!isStoreResource)
        {
            return;
        }

        // Route through the shared loader so every ResourceDetailPanel consumer
        // sees the same detail state shape.
        _detailCts?.Cancel();
        _detailCts?.Dispose();
        var cts = _detailCts = new CancellationTokenSource();
        var ct = cts.Token;
        try
        {
            await ResourceDetailLoader.LoadFacetSummaryAsync(resource, _estate, ct);
        }
        catch (OperationCanceledException)
        {
            // A newer selection won the race.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load details for {Guid}", resource.ResourceGuid);
            _notifier.Error("Failed to load details. Try again.");
        }
        finally
        {
            // Only the newest selection reports details loaded. A failed fetch still does, so the
            // panel leaves its loading state.
            if (!ct.IsCancellationRequested)
            {
                _state.DetailsLoaded();
            }
        }
    }

    /// <summary>
    /// Performs an event action (from the detail card's problems panel) and
    /// updates the held row: stamps the matching lifecycle timestamp —
    /// Close also ends it (<c>IsOpen</c> false) — then refreshes the row
    /// badges (MODULES_SPEC §6.1.2) in the background.
    /// </summary>
    public async Task HandleEventActionAsync((string Action, ResourceEvent Event) args)
    {
        var (action, evt) = args;
        // Any other action string calls no service and ends in the warning.
        var ok = action switch
        {
            "ack" => await _estate.AcknowledgeEventAsync(evt.EventGuid),
            "resolve" => await _estate.ResolveEventAsync(evt.EventGuid),
            "close" => await _estate.CloseEventAsync(evt.EventGuid),
            _ => false
        };
        if (!ok)
        {
            _notifier.Warning("Couldn't update the event. Try again.");
            return;
        }
        switch (action)
        {
            case "ack":
                evt.AcknowledgedAtUtc = DateTime.UtcNow;
                break;
            case "resolve":
                evt.ResolvedAtUtc = DateTime.UtcNow;
                break;
            case "close":
                evt.ClosedAtUtc = DateTime.UtcNow;
                // Close also ends the event; ack and resolve leave IsOpen as it was.
                evt.IsOpen = false;
                break;
        }
        // An event state change may move the resource's issue rollup.
        _ = RefreshRowBadgesAsync();
        _notifier.Success(action switch
        {
            "ack" => "Event acknowledged.",
            "resolve" => "Event resolved.",
            "close" => "Event closed.",
            _ => "Event updated."
        });
    }

    /// <summary>
    /// Opts the tree into the issue-rollup badges — the consuming screen's
    /// presentation decision (MODULES_SPEC §6.1.2: not every embedder wants
    /// them). Installs the badge delegate, keeping the badges already held,
    /// and fires one refresh.
    /// </summary>
    public void UseIssueRollupBadges()
    {
        // The badges already held are kept while the delegate is installed, so rows don't go blank
        // before the refresh lands.
        _state.SetRowBadges(_state.RowBadges, FetchIssueRollupBadgesAsync);
        _ = RefreshRowBadgesAsync();
    }

    /// <summary>
    /// The delegate the controller installs for
    /// <see cref="ResourceTreeState.RowBadges"/>: one cheap rollup GET,
    /// flattened into its per-resource open-severity colours. Returns null on
    /// failure — a failed badge fetch must never disturb the tree.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, TreeRowBadge>?> FetchIssueRollupBadgesAsync(
        bool force, CancellationToken ct)
    {
        try
        {
            // Badge refresh runs on its own and must not race tenant hydration.
            await _activeTenant.EnsureHydratedAsync();
            var counts = await _estate.GetTreeIssueCountsAsync(_activeTenant.TenantCacheScope, force, ct);
            return TreeRowBadge.FromIssueCounts(counts);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Couldn't load the tree's issue-rollup badges; keeping the badges already shown.");
            return null;
        }
    }

    private async Task RefreshRowBadgesAsync(bool force = false)
    {
        // Resolved at call time and re-checked after the await: a fetch started
        // under one delegate cannot publish into a view that replaced it, and a
        // roots generation change retries the fetch.
        var refresher = _state.RowBadgesRefresher;
        if (refresher is null)
        {
            return;
        }
        try
        {
            // Retries only when a roots reload started during the fetch, calling the delegate
            // again for the new roots. After BadgeRefreshAttempts (3) such moves, nothing is
            // published and the old badges stay.
            for (var attempt = 0; attempt < BadgeRefreshAttempts; attempt++)
            {
                var generation = _rootsGeneration;
                // Only the first attempt honours force, so a forced refresh bypasses caching once,
                // not on every retry.
                var badges = await refresher(force && attempt == 0, CancellationToken.None);
                // A replaced or removed delegate means the view has moved on, and this fetch's
                // result is dropped.
                if (!ReferenceEquals(_state.RowBadgesRefresher, refresher))
                {
                    return;
                }
                // Null is the delegate's failure signal; the badges already held are kept.
                if (badges is null)
                {
                    return;
                }
                if (generation == _rootsGeneration)
                {
                    _state.SetRowBadges(badges, refresher);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Tolerant: existing badges stay; the next event or manual reload
            // refreshes them.
            _logger.LogWarning(ex, "Couldn't refresh the tree's row badges; keeping the badges already shown.");
        }
    }

    /// <summary>
    /// Selects the resource with the given guid including its full ancestor
    /// chain: loads roots, expands root-to-parent, opens the detail panel, and
    /// expands the tree to show it (MODULES_SPEC §6.1.1).
    /// </summary>
    public async Task SelectByGuidAsync(Guid? resourceGuid)
    {
        if (resourceGuid is not Guid guid)
        {
            return;
        }
        // Roots can still be null after this, e.g. after a failed load, which ends the walk below.
        await EnsureRootsLoadedAsync();
        var roots = _state.Roots;
        if (roots is null)
        {
            return;
        }

        var root = roots.FirstOrDefault(r => r.ResourceGuid == guid);
        if (root is not null)
        {
            // The expanded set is replaced, not added to, so earlier expansions collapse.
            _state.SetExpandedGuids(new HashSet<Guid> { root.ResourceGuid!.Value });
            await SelectAsync(root);
            return;
        }

        List<Resource> chain;
        try
        {
            // The walk below expects the chain to run from the outermost ancestor down to the
            // requested resource, which is selected at the end.
            chain = await _estate.GetAncestorPathAsync(guid);
        }
        catch (Exception)
        {
            _notifier.Warning("Couldn't open that resource — check your connection.");
            return;
        }
        if (chain.Count == 0)
        {
            _notifier.Info("That resource could not be found.");
            return;
        }

        var startIndex = -1;
        Resource? current = null;
        // Stops at the first, outermost chain member already among the loaded roots; the walk
        // starts below it.
        for (var i = 0; i < chain.Count && current is null; i++)
        {
            var candidate = roots.FirstOrDefault(r => r.ResourceGuid == chain[i].ResourceGuid);
            if (candidate is not null)
            {
                current = candidate;
                startIndex = i;
            }
        }
        // Only while more root pages remain can a root be missing from the loaded set. The first
        // chain member that qualifies as a root is inserted instead of paging through.
        if (current is null && _state.RootsHasMore)
        {
            for (var i = 0; i < chain.Count && current is null; i++)
            {
                if (!IsRootCandidate(chain[i]))
                {
                    continue;
                }
                _state.EnsureRootPresent(chain[i]);
                current = chain[i];
                startIndex = i;
            }
        }
        if (current is null)
        {
            _notifier.Info("That resource is outside this view.");
            return;
        }

        // Every node on the walked path is expanded. This set replaces the current one at the end.
        var expanded = new HashSet<Guid>();
        if (current.ResourceGuid is Guid currentGuid)
        {
            expanded.Add(currentGuid);
        }
        var end = current;
        for (var i = startIndex + 1; i < chain.Count; i++)
        {
            if (!end.ChildrenLoaded)
            {
                await ExpandAsync(end);
            }
            var child = end.Children.FirstOrDefault(c => c.ResourceGuid == chain[i].ResourceGuid);
            if (child is null)
            {
                if (!end.ChildrenLoaded)
                {
                    // Expansion itself failed (toasted) — don't fabricate a
                    // node into the unloaded parent.
                    _notifier.Warning("Couldn't open that resource — check your connection.");
                    return;
                }
                // Hidden intermediates are not in the visible-only children
                // projection but are on the walked ancestor path. Materialise
                // them from the raw path row.
                if (!chain[i].IsActive && !_state.ShowRemoved)
                {
                    // Deleted path-only intermediate with Show removed off: toast,
                    // don't fabricate.
                    _notifier.Info("That resource has been removed. Turn on \"show removed\" to see it.");
                    return;
                }
                // The raw chain row stands in for the missing child and is the parent for the next
                // step.
                child = chain[i];
                // Only a row that shows in the tree is cached as a child of its parent.
                if (child.ShowsInTree)
                {
                    end.Children.Add(child);
                }
            }
            if (child.ResourceGuid is Guid childGuid)
            {
                expanded.Add(childGuid);
            }
            end = child;
        }
        _state.SetExpandedGuids(expanded);
        await SelectAsync(end);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvavan.Shared;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// The platform's one facade over the reference data plus the visibility rules the
/// onboarded frontends used to each re-declare (tree / estate):
/// <list type="bullet">
///   <item><description>the <b>tree-visible</b> filter &#8212; <c>Resource.ShowsInTree</c></description></item>
///   <item><description><b>null-safe reference-data load</b> &#8212; <c>DataManager</c></description></item>
///   <item><description><b>catalogue → type-id filter</b> &#8212; <c>ChildTypeFilter</c> /
///   <c>TreeVisibleTypeIds</c></description></item>
/// </list>
/// Pure &#8212; no Avalonia/Blazor/SDK surface, so the frontends share it unchanged (AOT- and
/// trim-safe).
/// </summary>
public static class ResourceTreeLoader
{
    /// <summary>
    /// The tree's single visibility rule &#8212; a resource must carry the catalogue's
    /// <c>shows_in_tree</c> half-flag to be rendered. <paramref name="callerFilter"/> is the
    /// overlay hook, ANDed after it: the desktop passes its screen/type predicate, while the WASM
    /// frontend (and any unfiltered call) passes <see langword="null"/> to keep the bare rule.
    /// Both child loaders &#8212; lazy children and paged remainder &#8212; funnel through this,
    /// so no overlay can lift the gate.
    /// </summary>
    private static Func<Resource, bool> VisibleInTree(Func<Resource, bool>? callerFilter) =>
        callerFilter is not null ? r => r.ShowsInTree && callerFilter(r) : r => r.ShowsInTree;

    /// <summary>
    /// Free server-side resource search, with its matches spliced under their ancestor chains so
    /// they render as a compact tree; the splice stays unit-testable through
    /// <see cref="SpliceUnderAncestors"/>.
    /// </summary>
    /// <remarks>
    /// Tree-visible is the only <i>locked</i> client rule (<c>Resource.ShowsInTree</c>); the
    /// <i>sets</i> presented are configurable. The fetch is narrowed server-side to
    /// <paramref name="resourceTypeIds"/>
    /// (<see cref="IEstateService.SearchResourcesAsync(string,IReadOnlyList{int}?,int?,CancellationToken)"/>),
    /// and a leftover not-tree-visible match is dropped here regardless. Every match's chain is
    /// fetched in one round trip (<see cref="IEstateService.GetAncestorPathsAsync(IReadOnlyCollection{Guid},CancellationToken)"/>).
    /// That fetch is best-effort: cancellation of <paramref name="ct"/> is rethrown, any other
    /// failure is handed to <paramref name="onAncestorFailure"/> and the matches are spliced flat,
    /// since a hiccup here must not discard the resolved matches.
    /// </remarks>
    public static async Task<TreeSearchResult> SearchAndSpliceAsync(
        IEstateService estate,
        string term,
        IReadOnlyList<int>? resourceTypeIds,
        int limit,
        CancellationToken ct,
        Action<Exception>? onAncestorFailure = null)
    {
        ArgumentNullException.ThrowIfNull(estate);
        var matches = await estate.SearchResourcesAsync(term, resourceTypeIds, limit, ct);
        // A match is dropped unless ShowsInTree holds, even if the server already narrowed by
        // type. The count reported later is this filtered count, not the raw match count.
        var visible = matches.Items.Where(IsVisibleInTree).ToList();

        IReadOnlyDictionary<Guid, List<Resource>>? chains = null;
        // Hits without a GUID cannot be keyed for ancestor lookup, and duplicates are removed so
        // each chain is asked for once.
        var guids = visible.Select(r => r.ResourceGuid).OfType<Guid>().Distinct().ToList();
        // With no GUID-bearing hit the ancestor round trip is skipped entirely, and chains stay
        // null, so every hit is spliced as a root.
        if (guids.Count > 0)
        {
            try
            {
                chains = await estate.GetAncestorPathsAsync(guids, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A superseded search &#8212; abort before splicing; the caller owns the
                // upstream token.
                throw;
            }
            catch (Exception ex)
            {
                // Chains stay null here, so the splice falls back to a flat list of the visible
                // hits instead of failing the whole search.
                onAncestorFailure?.Invoke(ex);
            }
        }

        // Truncated comes from the server page. For example, 50 matches returned with 3 not
        // tree-visible give a count of 47.
        return new TreeSearchResult(SpliceUnderAncestors(visible, chains), matches.Truncated, visible.Count);
    }

    /// <summary>
    /// Builds the search tree from the hits, each nested in its own ancestor chain &#8212;
    /// one node per GUID (the first instance seen for a GUID is the one kept), hits without a
    /// GUID appended as roots as-is.
    /// </summary>
    /// <remarks>
    /// Every node placed here has its children cleared first, so consecutive searches
    /// never stack hits under older hits.
    /// </remarks>
    public static List<Resource> SpliceUnderAncestors(
        IReadOnlyList<Resource> matches, IReadOnlyDictionary<Guid, List<Resource>>? chains)
    {
        ArgumentNullException.ThrowIfNull(matches);

        if (matches.Count == 0)
        {
            // Returning early avoids mutating any chain instance when there is nothing to place.
            return [];
        }

        var nodes = new Dictionary<Guid, Resource>();
        var spliced = new List<Resource>();

        // Two passes: every hit claims its instance before any chain cross-references it, so
        // a chain that lists a later hit reuses that hit's instance rather than a copy.
        foreach (var match in matches)
        {
            // Only the first instance of a repeated GUID claims the slot; later duplicates map to
            // it and are never cleared or placed themselves.
            if (match.ResourceGuid is Guid mguid && !nodes.ContainsKey(mguid))
            {
                // Clearing mutates the caller's Resource objects; any children they carried before
                // this search are discarded.
                match.Children.Clear();
                nodes[mguid] = match;
            }
        }

        foreach (var match in matches)
        {
            // A hit without a GUID has no chain to nest in, so it becomes a root. It is added even
            // if repeated, since AddOnce is not used here.
            if (match.ResourceGuid is not Guid guid)
            {
                match.Children.Clear();
                spliced.Add(match);
                continue;
            }

            // This always succeeds, because the first pass registered every GUID-bearing hit.
            var node = nodes[guid];

            // The chain is ancestors root&#8230;parent; each member reuses or claims its
            // canonical instance.
            List<Resource>? chain = null;
            chains?.TryGetValue(guid, out chain);

            // When the hit has no chain or an empty chain, it is a root. For example, a top-level
            // resource that matched the search.
            if (chain is null || chain.Count == 0)
            {
                AddOnce(spliced, node);
                continue;
            }

            Resource? parent = null;
            foreach (var raw in chain)
            {
                // Chain members without a GUID are skipped. The next member then attaches to the
                // last GUID-bearing ancestor, which closes the gap.
                if (raw.ResourceGuid is not Guid aguid)
                {
                    continue;
                }

                // The first appearance of an ancestor GUID becomes its canonical node, so two hits
                // that share a parent end up under one parent instance.
                if (!nodes.TryGetValue(aguid, out var ancestor))
                {
                    raw.Children.Clear();
                    nodes[aguid] = ancestor = raw;
                }

                if (parent is null)
                {
                    // The topmost ancestor becomes a root; AddOnce keeps a root shared by several
                    // chains from being listed twice.
                    AddOnce(spliced, ancestor);
                }
                else
                {
                    AddOnce(parent.Children, ancestor);
                }

                parent = ancestor;
            }

            // This happens when every chain member lacked a GUID, so the hit falls back to a root
            // just as if it had no chain.
            if (parent is null)
            {
                AddOnce(spliced, node);
                continue;
            }

            // AddOnce is a linear reference-equality scan, which is fine for search-sized result
            // sets.
            AddOnce(parent.Children, node);
        }

        return spliced;
    }

    private static void AddOnce(List<Resource> into, Resource node)
    {
        // List.Contains uses the Resource equality; identity of the canonical instance is what
        // keeps duplicates out here.
        if (!into.Contains(node))
        {
            into.Add(node);
        }
    }

    /// <summary>
    /// The tree eligibility rule, exposed for consumers that refine <see cref="Resource.ShowsInTree"/>
    /// with their own constraint before passing it as the caller's extra level filter
    /// (the desktop's browse/search scope narrowing).
    /// </summary>
    public static bool IsVisibleInTree(Resource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        return resource.ShowsInTree;
    }

    /// <summary>
    /// The catalogue half &#8212; <c>tree_allowed_child_types</c> when
    /// <paramref name="visibleHalf"/>, else <c>estate_allowed_child_types</c>. One
    /// parent-type-keyed relation; callers pass the half their frontend's surface needs.
    /// </summary>
    /// <remarks>
    /// <see langword="null"/> when there is no cache context, it has not loaded, or the
    /// parent's type is unknown &#8212; callers then fall back to their own
    /// last-known-good allow list: the loader only hands down resolved context, so the
    /// safety net stays in the caller. Each half is an independently curated
    /// relation, so a node can surface types its sibling half lacks.
    /// </remarks>
    public static IReadOnlyList<int>? ChildTypeFilter(ReferenceDataCache? refCache, Resource resource, bool visibleHalf)
    {
        ArgumentNullException.ThrowIfNull(resource);
        return ChildTypeFilter(refCache, resource.ResourceTypeId, visibleHalf);
    }

    /// <summary>
    /// The <paramref name="resourceTypeId"/> overload &#8212; for gates that speak in the
    /// wire's ids before any tree node exists, e.g. the assigned <c>STUDY</c> kind
    /// (<c>Ids.RefResourceTypes.Study</c>).
    /// </summary>
    public static IReadOnlyList<int>? ChildTypeFilter(ReferenceDataCache? refCache, int? resourceTypeId, bool visibleHalf)
    {
        // A null result means no usable context. An empty list means the catalogue allows no child
        // types, and callers must tell the two apart.
        if (refCache is not { IsLoaded: true } || resourceTypeId is not { } parentType)
        {
            return null;
        }

        var allowed = visibleHalf
            ? refCache.GetVisibleChildResourceTypes(parentType)
            : refCache.GetHiddenChildResourceTypes(parentType);

        // No fallback here, by contract: the net lives in the caller &#8212; a desktop falls
        // back to Resource.Tree.
        return allowed.Select(t => t.Id).ToList();
    }

    /// <summary>
    /// The host's visible-half reduction of the catalogue &#8212; the ONE hold-or-fallback gate
    /// every onboarded host applied separately, so the <i>which resources show</i> predicate
    /// could drift per frontend. <c>null</c> when the cache is absent, unloaded, or the
    /// visible half reduced to nothing &#8212; the caller then falls back to its own last-known-good
    /// <c>Resource.Tree</c>; otherwise the visible-half ids in catalogue order.
    /// </summary>
    public static IReadOnlyList<int>? TreeVisibleTypeIds(ReferenceDataCache? refCache)
    {
        if (refCache is not { IsLoaded: true })
        {
            return null;
        }

        var ids = refCache.GetVisibleResourceTypes().Select(t => t.Id).ToList();
        // An empty visible half is treated like an unloaded cache, so a host never narrows its
        // tree down to nothing.
        return ids.Count > 0 ? ids : null;
    }

    /// <summary>
    /// The <b>presented-child subset</b> the expand paths ask the store for &#8212; the visible
    /// half (what a child node layers onto its own <c>Resource.Children</c>). Kept purpose-named rather than
    /// re-spelled at each call site, so the two expands stay impossible to phrase apart.
    /// </summary>
    private static IReadOnlyList<int>? VisibleChildTypeIds(ReferenceDataCache? refCache, Resource resource) =>
        ChildTypeFilter(refCache, resource, visibleHalf: true);

    /// <summary>
    /// Loads &amp; caches the <see cref="ReferenceData"/> catalogue &#8212; the reference-cache
    /// load mechanics every onboarded host's reference data loader (desktop <c>DataManager</c>,
    /// WASM <c>EstateData</c>) re-declared (tree / estate). A thin absorb, never a new opinion:
    /// a <see langword="null"/> cache is a no-op, and failure stays non-fatal &#8212; an unloaded
    /// cache already means "callers fall back to their last-known-good <c>Resource.Tree</c>".
    /// Cancellation still propagates.
    /// </summary>
    public static async Task EnsureCatalogueAsync(ReferenceDataCache? refCache, CancellationToken ct)
    {
        if (refCache is null)
        {
            return;
        }

        try
        {
            await refCache.EnsureLoadedAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Rethrown even when the token itself was not cancelled, because the cache may raise
            // cancellation for its own reasons.
            throw;
        }
        catch
        {
            // Non-fatal &#8212; the unloaded cache IS the fallback (callers keep Resource.Tree).
        }
    }

    /// <summary>
    /// Fetches the first <b>subset-scoped</b> bounded page of <paramref name="resource"/>'s
    /// children &#8212; its grandchildren arrive only on expand &#8212; scoped to the visible
    /// child types of the resource's type, so the page holds only tree-visible children.
    /// Without a loaded catalogue it fetches unscoped. Each host keeps only its extra overlay in
    /// <paramref name="filter"/> &#8212; the <see cref="Resource.ShowsInTree"/> gate is
    /// implicit, so no call site can drop it by omission. The load happens once; a filter only
    /// changes what the resource holds, never whether it loads again.
    /// </summary>
    /// <param name="estate">The connected estate service; the caller guards it against <see langword="null"/>.</param>
    /// <param name="resource">The tile being expanded; only a store-backed tree node.</param>
    /// <param name="filter">
    /// Extra per-host overlay predicate, ANDed after the tree rules; <see langword="null"/> keeps
    /// the bare rules.
    /// </param>
    /// <param name="ct">Cancels the children fetch.</param>
    /// <param name="includeRemoved">
    /// Widens this resource's children to include any carrying a
    /// <c>RemovedDate</c> &#8212; the caller's setting, read at <i>this</i> expand's call time
    /// and never inherited by further levels. Default leaves tombstones server-filtered.
    /// </param>
    /// <param name="pageSize">
    /// Explicit page size; <see langword="null"/> keeps the service's default.
    /// </param>
    /// <param name="refCache">
    /// This level's <see cref="ReferenceDataCache"/>, or <see langword="null"/> for an unscoped fetch.
    /// </param>
    /// <returns>The number of children kept after the filters.</returns>
    public static async Task<int> LoadChildrenAsync(
        IEstateService estate,
        Resource resource,
        Func<Resource, bool>? filter = null,
        CancellationToken ct = default,
        bool includeRemoved = false,
        int? pageSize = null,
        ReferenceDataCache? refCache = null)
    {
        ArgumentNullException.ThrowIfNull(estate);
        ArgumentNullException.ThrowIfNull(resource);

        // Already loaded, non-store (for example virtual) or GUID-less nodes have nothing to
        // fetch; 0 here means no load happened, not that there are no children.
        if (resource.ChildrenLoaded || !resource.IsStoreResource || resource.ResourceGuid is not Guid guid)
        {
            return 0;
        }

        // Set before the awaits, so an overlapping expand does not start a second load.
        resource.ChildrenLoaded = true;

        try
        {
            // The catalogue is awaited first so that VisibleChildTypeIds can scope the page; a
            // failed catalogue load leaves the fetch unscoped.
            await EnsureCatalogueAsync(refCache, ct);
            (List<Resource> raw, bool more) = await estate.GetChildrenPageAsync(
                guid, includeRemoved, ct, 0, pageSize, VisibleChildTypeIds(refCache, resource));
            // Children are replaced wholesale rather than appended, since this is the first page
            // and offset 0.
            resource.Children = raw.Where(VisibleInTree(filter)).ToList();
            resource.ChildrenHasMore = more;
            // This must run after ChildrenHasMore is set, because the retraction depends on it.
            RetractChildrenHintIfNothingVisible(resource);
            return resource.Children.Count;
        }
        catch
        {
            // Cancellation and failure alike must not latch the resource as settled &#8212; a
            // retry has to be able to load.
            resource.ChildrenLoaded = false;
            // The fetch may have thrown after more pages were flagged, so the flag is also reset
            // to avoid a stray load-more control.
            resource.ChildrenHasMore = false;
            throw;
        }
    }

    /// <summary>
    /// Fetches and merges the next bounded page of <paramref name="resource"/>'s children &#8212;
    /// driven by the caller's repetition control, after the initial children load. A no-op (0)
    /// when <c>Resource.ChildrenHasMore</c> is false or the resource isn't store-backed.
    /// Subset-scoped like <see cref="LoadChildrenAsync"/>, so a subset start point stays
    /// subset-scoped across repetitions. The page filters and appends the same way the initial
    /// load does; the repetition control hides itself once the server reports the level exhausted.
    /// </summary>
    /// <param name="estate">The connected estate service; the caller guards it against <see langword="null"/>.</param>
    /// <param name="resource">The expanded tile a repetition control sits under; only a store-backed node with more.</param>
    /// <param name="fetchedSoFar">
    /// The count the caller passes back &#8212; how much of this resource's children the estate
    /// service treats as already received.
    /// </param>
    /// <param name="filter">
    /// Extra per-host overlay predicate, ANDed after the tree rules; <see langword="null"/> keeps
    /// the bare rules.
    /// </param>
    /// <param name="ct">Cancels the next-page fetch.</param>
    /// <param name="includeRemoved">
    /// The caller's removed-visibility setting &#8212; forwarded so a repetition
    /// page matches its initial load's setting (see <see cref="LoadChildrenAsync"/>).
    /// </param>
    /// <param name="pageSize">Explicit page size, exactly as <see cref="LoadChildrenAsync"/> takes.</param>
    /// <param name="refCache">
    /// This level's <see cref="ReferenceDataCache"/>, or <see langword="null"/> for an unscoped fetch.
    /// </param>
    /// <returns>The number of tile-eligible children newly added this call.</returns>
    public static async Task<int> LoadMoreChildrenAsync(
        IEstateService estate,
        Resource resource,
        int fetchedSoFar,
        Func<Resource, bool>? filter = null,
        CancellationToken ct = default,
        bool includeRemoved = false,
        int? pageSize = null,
        ReferenceDataCache? refCache = null)
    {
        ArgumentNullException.ThrowIfNull(estate);
        ArgumentNullException.ThrowIfNull(resource);

        // A duplicate or racing request finds the flag already cleared and returns 0 without
        // fetching.
        if (!resource.ChildrenHasMore || !resource.IsStoreResource || resource.ResourceGuid is not Guid guid)
        {
            return 0;
        }

        // The flag clears up front so an overlapping request does nothing; a failed fetch
        // restores it so the page can be requested again.
        resource.ChildrenHasMore = false;

        List<Resource> raw;
        bool more;
        try
        {
            await EnsureCatalogueAsync(refCache, ct);
            (raw, more) = await estate.GetChildrenPageAsync(
                guid, includeRemoved, ct, fetchedSoFar, pageSize, VisibleChildTypeIds(refCache, resource));
        }
        catch
        {
            // The flag is restored to true because it was true on entry; cancellation restores it
            // too, so the control reappears.
            resource.ChildrenHasMore = true;
            throw;
        }

        // The same ShowsInTree and overlay rule as the first page, so that pages cannot disagree
        // about visibility.
        List<Resource> next = raw.Where(VisibleInTree(filter)).ToList();
        // Appended children are not deduplicated against earlier pages; the offset passed in is
        // the only guard against overlap.
        resource.Children.AddRange(next);
        resource.ChildrenHasMore = more;
        RetractChildrenHintIfNothingVisible(resource);
        // This can be 0 while more is true, when a whole page was filtered out. The caller should
        // go on paging rather than stop.
        return next.Count;
    }

    /// <summary>
    /// Retracts the tile's optimistic expander once a settled load proves nothing is visible
    /// beneath it. An empty <i>filtered</i> tile can still carry a children hint (the server
    /// counts removed or filtered-out children), so without this it would keep its chevron.
    /// A no-op while <c>ChildrenHasMore</c>: a filtered-empty page with more to come must
    /// not retract.
    /// </summary>
    private static void RetractChildrenHintIfNothingVisible(Resource resource)
    {
        if (!resource.ChildrenHasMore && resource.Children.Count == 0)
        {
            // The hint is only ever cleared here, never set, so a later reload that finds children
            // relies on its own data to show them.
            resource.HasChildrenHint = false;
        }
    }
}

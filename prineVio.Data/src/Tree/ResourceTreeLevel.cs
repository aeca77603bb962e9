using System;
using System.Collections.Generic;
using System.Linq;
using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// Level-scoping and level-projection for <see cref="ResourceTree"/> lists.
/// </summary>
public static class ResourceTreeLevel
{
    /// <summary>
    /// Scopes, filters and (optionally) groups one loaded tree level into the set a tree node
    /// actually shows &#8212; the single source the desktop and WASM tree builders both draw from.
    /// </summary>
    /// <param name="level">
    /// One store level, exactly as <see cref="ResourceTree.GetRootsAsync"/> /
    /// <see cref="ResourceTree.GetChildrenPageAsync"/> returned it (unfiltered, ungrouped).
    /// </param>
    /// <param name="scopeTypeIds">
    /// Resource-type ids to keep &#8212; the node's <c>Resource.Tree</c> /
    /// <c>Resource.Children</c> allowed list &#8212; or <see langword="null"/> for no type scoping
    /// (a child's own allowed list is its natural ceiling, so only a virtual group re-narrows).
    /// </param>
    /// <param name="extraFilter">
    /// Caller predicate (e.g. the host's no-observations gate), ANDed after the type scope, or
    /// <see langword="null"/>.
    /// </param>
    /// <param name="group">
    /// When <see langword="true"/>, applies <see cref="TreeGrouping.GroupChildren"/> &#8212; folding
    /// each (possibly empty) configured virtual group back in. Pass <see langword="false"/> for a
    /// type-filtered leaf list (free search, URL deep-link) that must stay flat: folding would
    /// re-inject the group the scope just removed. Independent of whether this level is the tree's
    /// root level &#8212; nested lazily-expanded children are grouped the same way.
    /// </param>
    public static IReadOnlyList<Resource> Project(
        IReadOnlyList<Resource> level,
        IReadOnlyCollection<int>? scopeTypeIds,
        Func<Resource, bool>? extraFilter,
        bool group)
    {
        ArgumentNullException.ThrowIfNull(level);

        var visible = Narrow(level, scopeTypeIds, extraFilter);
        // GroupChildren takes a List, so a narrowed level is passed through as-is, and only the
        // untouched store level (an IReadOnlyList that may not be a List) is copied first.
        return group ? TreeGrouping.GroupChildren(visible as List<Resource> ?? visible.ToList()) : visible;
    }

    /// <summary>
    /// Whether <paramref name="resource"/> is of a type in <paramref name="scopeTypeIds"/> &#8212;
    /// the single level-membership rule the UI trees share, so a frontend that keeps its tree
    /// flat rather than grouped (the WASM estate tree) narrows by exactly the same rule
    /// <see cref="Project"/> applies.
    /// </summary>
    /// <remarks>
    /// A virtual group is always kept, whatever the scope: the store fetches a level's whole page
    /// regardless of allow-list, so strict membership would sweep a visible, configured group away.
    /// A resource without a type is outside any scope.
    /// </remarks>
    public static bool InTypeScope(Resource resource, IReadOnlyCollection<int>? scopeTypeIds)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // With a null scope every resource passes. Otherwise a virtual group passes ahead of the
        // type check, and a resource with a null ResourceTypeId fails it.
        return scopeTypeIds is null || resource.IsVirtualGroup || resource.ResourceTypeId is { } t && scopeTypeIds.Contains(t);
    }

    private static IReadOnlyList<Resource> Narrow(
        IReadOnlyList<Resource> level, IReadOnlyCollection<int>? scopeTypeIds, Func<Resource, bool>? extraFilter)
    {
        // Nothing can drop a member &#8212; the common case (bare scope, no host predicate) &#8212;
        // so hand the level back as-is, allocation-free.
        if (scopeTypeIds is null && extraFilter is null)
        {
            return level;
        }

        // Presized to the level count, which is the upper bound, since filtering only removes
        // members.
        var visible = new List<Resource>(level.Count);
        foreach (var r in level)
        {
            // The type scope runs first, so the caller predicate is never invoked for a resource
            // already outside the scope.
            if (InTypeScope(r, scopeTypeIds) && (extraFilter is null || extraFilter(r)))
            {
                visible.Add(r);
            }
        }

        // May be empty when every member is filtered out; the caller then groups or shows an empty
        // list, never null.
        return visible;
    }
}

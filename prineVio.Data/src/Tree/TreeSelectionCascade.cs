using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// The single place the selection model's second half lives, whatever the surface.
/// Two pure functions over any tree of resources: which nodes a tick may act on
/// (the visible subset), and each node's check state rolled up from its leaves.
/// Every component validates through here instead of carrying its own copy.
/// </summary>
public static class TreeSelectionCascade
{
	/// <summary>
	/// Recursion guard. Deeper nodes contribute nothing rather than throwing.
	/// </summary>
	private const int MaxDepth = 32;

	/// <summary>
	/// The leaves within <paramref name="resource"/>'s subtree that <paramref name="canSelect"/>
	/// admits, in the tree's order. This is the visible subset: a virtual group
	/// contributes its members, a store leaf the predicate admits contributes itself,
	/// and everything else contributes nothing of its own.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A node that cannot be admitted is simply <em>not there</em>: no count claims
	/// to include it and no tick acts on it.
	/// </para>
	/// <para>
	/// <paramref name="canSelect"/> is consulted on resources only, never on virtual
	/// groups: a grouping node is not a tickable leaf and has no selectable state of
	/// its own. A null predicate admits every leaf.
	/// </para>
	/// </remarks>
	public static IReadOnlyList<Resource> Selectable(Resource resource, Func<Resource, bool>? canSelect)
	{
		// A null root is a caller error; only a null predicate has a meaning (admit every leaf).
		ArgumentNullException.ThrowIfNull(resource);

		List<Resource> members = [];
		Collect(resource, canSelect, members, depth: 0);
		return members;
	}

	private static void Collect(Resource resource, Func<Resource, bool>? canSelect, List<Resource> into,
		int depth)
	{
		// Past 32 levels a subtree contributes nothing, so a cyclic or runaway tree yields a short
		// list instead of a stack overflow.
		if (depth > MaxDepth)
		{
			return;
		}

		// Groups recurse without consulting canSelect: a group has no selectable state of its own,
		// only its members do.
		if (resource.IsVirtualGroup)
		{
			foreach (Resource child in resource.Children)
			{
				Collect(child, canSelect, into, depth + 1);
			}
			return;
		}

		// Non-group, non-store nodes are neither walked nor added, so their children never reach
		// the visible subset.
		if (!resource.IsStoreResource)
		{
			return;
		}

		if (canSelect is not null && !canSelect(resource))
		{
			return;
		}

		into.Add(resource);
	}

	/// <summary>
	/// Whether a node should offer a check box at all: whether it has at least one
	/// selectable leaf under it.
	/// </summary>
	public static bool IsTickable(Resource resource, Func<Resource, bool>? canSelect)
		=> Selectable(resource, canSelect).Count > 0;

	/// <summary>
	/// This node's check state, rolled up from the leaves its membership holds. A
	/// leaf reads its own membership directly; a virtual group reads the intersection
	/// of its visible subset with membership.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <paramref name="isFiltered"/> answers against the caller's membership set.
	/// Only the intersection with <see cref="Selectable"/> (or with the eligible rows
	/// of <paramref name="members"/>, when given) is ever counted.
	/// </para>
	/// <para>
	/// A surface that holds members it could not enumerate passes <paramref name="membershipComplete"/>
	/// false, and a node whose every eligible member matched reads as mixed instead of
	/// inviting an incomplete save.
	/// </para>
	/// </remarks>
	public static TreeCheckState StateOf(
		Resource resource,
		Func<Resource, bool> isFiltered,
		Func<Resource, bool>? canSelect,
		Func<Resource, IEnumerable<Resource>>? members = null,
		bool membershipComplete = true)
	{
		ArgumentNullException.ThrowIfNull(resource);
		ArgumentNullException.ThrowIfNull(isFiltered);

		// With caller membership, eligibility is filtered from that list rather than the tree, so
		// members the tree does not hold can still be counted.
		IReadOnlyList<Resource> selectable = members is null
			? Selectable(resource, canSelect)
			: Eligible(members(resource), canSelect);

		// No eligible leaves reads as unchecked, never as checked-by-vacuity.
		if (selectable.Count == 0)
		{
			return TreeCheckState.Unchecked;
		}

		// Only eligible leaves are counted, so a filtered member that is hidden cannot push a node
		// to Checked. Example: 3 eligible, 2 filtered gives Mixed.
		int matched = selectable.Count(isFiltered);

		if (matched == 0)
		{
			return TreeCheckState.Unchecked;
		}
		if (matched < selectable.Count)
		{
			return TreeCheckState.Mixed;
		}

		// Every eligible leaf matched, but an incomplete membership means unseen members may not,
		// so it stays Mixed.
		return membershipComplete ? TreeCheckState.Checked : TreeCheckState.Mixed;
	}

	/// <summary>
	/// Caller-supplied membership, filtered to store resources that this scope may
	/// offer, in the caller's order.
	/// </summary>
	private static List<Resource> Eligible(IEnumerable<Resource> candidates, Func<Resource, bool>? canSelect)
	{
		ArgumentNullException.ThrowIfNull(candidates);

		List<Resource> eligible = [];
		foreach (Resource candidate in candidates)
		{
			if (!candidate.IsStoreResource)
			{
				continue;
			}
			if (canSelect is not null && !canSelect(candidate))
			{
				continue;
			}
			eligible.Add(candidate);
		}

		return eligible;
	}
}

namespace prineVio.Data.Tree;

using System.Linq;
using prineVio.Core.Models;

/// <summary>
/// Groups a host-supplied child list under a synthetic virtual folder per
/// non-empty <see cref="Resource.TreeGroup"/> label: a resource with no label
/// stays a top-level sibling, a resource with one lands inside a folder
/// <i>under</i> its parent. Virtual folders sort ahead of this level's
/// ungrouped resources, by their lowest group order and then
/// case-insensitively by label; a folder's own children keep the host's
/// order. Hosts opt in by calling this only where they actually have labels
/// to group.
/// </summary>
public static class TreeGrouping
{
    public static System.Collections.Generic.List<Resource> GroupChildren(System.Collections.Generic.List<Resource> resources)
    {
        System.ArgumentNullException.ThrowIfNull(resources);
        // Labels are case-insensitive keys, so "Disks" and "disks" share one folder, named after
        // the first spelling seen.
        var folders = new System.Collections.Generic.Dictionary<string, Resource>(System.StringComparer.OrdinalIgnoreCase);
        var folderOrder = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        var ungrouped = new System.Collections.Generic.List<Resource>();
        foreach (var resource in resources)
        {
            if (string.IsNullOrEmpty(resource.TreeGroup)) { ungrouped.Add(resource); continue; }
            if (!folders.TryGetValue(resource.TreeGroup, out var folder))
            {
                folder = new Resource
                {
                    Name = resource.TreeGroup,
                    IsVirtualGroup = true,
                    ChildrenLoaded = true,
                    ParentResourceGuid = resource.ParentResourceGuid,
                    Id = $"group:{resource.ParentResourceGuid}:{resource.TreeGroup}"
                };
                folders[resource.TreeGroup] = folder;
                // A folder whose members carry no order sorts with int.MaxValue, after every
                // ordered folder, then by label.
                folderOrder[resource.TreeGroup] = resource.TreeGroupOrder ?? int.MaxValue;
            }
            else if (resource.TreeGroupOrder is { } order && order < folderOrder[resource.TreeGroup])
                folderOrder[resource.TreeGroup] = order;
            folder.Children.Add(resource);
        }
        // With no labels the caller's own list instance is returned, not a copy.
        if (folders.Count == 0)
            return resources;
        var grouped = folders.Keys.OrderBy(k => folderOrder[k]).ThenBy(k => k, System.StringComparer.OrdinalIgnoreCase).Select(k => folders[k]).ToList();
        grouped.AddRange(ungrouped);
        return grouped;
    }
}

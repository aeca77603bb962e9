using System;
using System.Collections.Generic;
using System.Linq;

namespace prineVio.Core.Models;

/// <summary>
/// Frontend-agnostic ordering of the resource listing. The hierarchy's
/// natural order is TREE order (a tenant's own `lastSeen` mirrors every
/// descendant's index write — plans/plans_debt/hierarchy.md), which in a list
/// reads as random, so the frontend's sort lens always goes through here.
/// </summary>
public static class ResourceOrder
{
    /// <summary>
    /// `resources`, ordered A–Z by <see cref="Resource.Name"/>
    /// (<see cref="StringComparer.OrdinalIgnoreCase"/>). Null names sort first
    /// (.NET's null-first string comparison) — can only matter for a
    /// mid-deserialisation row.
    /// </summary>
    public static List<Resource> ByName(IEnumerable<Resource> resources)
    {
        // A null input throws at once; an empty input returns an empty list.
        ArgumentNullException.ThrowIfNull(resources);
        // OrderBy is a stable sort, so names that differ only in case keep their input order, and
        // the result is a new list the caller may change freely.
        return resources.OrderBy(
            r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

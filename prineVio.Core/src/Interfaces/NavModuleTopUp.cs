namespace prineVio.Core.Interfaces;

/// <summary>
/// The idempotent nav top-up. It adds the entries the current build declares but the stored nav
/// lacks.
///
/// <list type="bullet">
///   <item><description><b>Top-up, never a reset</b>: stored entries are never changed, reordered or
///   removed. Only missing build entries are ADDED, after the stored ones.</description></item>
///   <item><description><b>Deduplicated</b>: a build entry whose module key or exact href is already
///   present is skipped. A build entry without a module is never added.</description></item>
/// </list>
/// </summary>
public static class NavModuleTopUp
{
    /// <summary>Adds the missing build entries to <paramref name="seeded"/>. It returns the same instance
    /// when there is nothing to top up, and an empty seed stays empty.</summary>
    public static IReadOnlyList<NavItem> Apply(
        IReadOnlyList<NavItem> seeded, IReadOnlyList<NavItem> fromBuild)
    {
        ArgumentNullException.ThrowIfNull(seeded);
        ArgumentNullException.ThrowIfNull(fromBuild);
        // An empty seed is returned unchanged, so a fresh store is never filled from the build
        // here.
        if (seeded.Count == 0) return seeded;

        // ADD the build entries missing by identity — module key or exact-href row.
        var seededModules = seeded
            .Where(i => !string.IsNullOrWhiteSpace(i.Module))
            .Select(i => i.Module!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Hrefs are compared case-insensitively, so a build entry differing only in href case
        // counts as present.
        var seededRoutes = seeded.Select(i => i.Href).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Build order is kept for the additions, and duplicates within the build list itself are
        // not removed.
        var additions = fromBuild
            .Where(i => !string.IsNullOrWhiteSpace(i.Module)
                     && !seededModules.Contains(i.Module!)
                     && !seededRoutes.Contains(i.Href))
            .ToList();

        // Returning the same instance lets callers detect "no change" by reference.
        if (additions.Count == 0) return seeded;

        return [.. seeded, .. additions];
    }
}

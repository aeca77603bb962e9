/*
 * Decides which maintenance window applies to a resource node. A configured window wins: a group's
 * keys are tried first, then the ungrouped keys, each searched from the node up through its
 * parents. The tenant default fills in when neither yields a window. The Effective variants then
 * fall back to a measured segment, or to the conservative default when none is measured, and the
 * async forms call their provider only when nothing is configured.
 */
using prineVio.Checks.Advanced;

namespace prineVio.Maintenance;

public static class MaintenanceWindowResolver
{
    public static MaintenanceWindow? Resolve(IResourceNode node, MaintenanceWindow? tenantDefault = null, string? group = null)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (!string.IsNullOrWhiteSpace(group))
        {
            // The tenant default is passed as null here so an unset or unparseable group window
            // falls through to the ungrouped keys instead of stopping at the default.
            var grouped = ResolveChain(node,
                MaintenanceWindowAttributes.GroupWindowDays(group),
                MaintenanceWindowAttributes.GroupWindowStart(group),
                MaintenanceWindowAttributes.GroupWindowEnd(group),
                MaintenanceWindowAttributes.GroupWindowTimeZone(group),
                null);
            if (grouped is not null) return grouped;
        }

        return ResolveChain(node,
            MaintenanceWindowAttributes.WindowDays,
            MaintenanceWindowAttributes.WindowStart,
            MaintenanceWindowAttributes.WindowEnd,
            MaintenanceWindowAttributes.WindowTimeZone,
            tenantDefault);
    }

    private static MaintenanceWindow? ResolveChain(IResourceNode node, string daysAttr, string startAttr, string endAttr, string tzAttr, MaintenanceWindow? tenantDefault)
    {
        // The nearest node with a non-blank start decides, and its days, end and zone are read
        // from that same node only. If parsing fails, the tenant default is returned without
        // searching further up.
        for (IResourceNode? current = node; current is not null; current = current.Parent)
        {
            string? start = current.GetAttribute(startAttr);
            if (string.IsNullOrWhiteSpace(start)) continue;
            return MaintenanceWindow.TryParse(current.GetAttribute(daysAttr), start, current.GetAttribute(endAttr), current.GetAttribute(tzAttr)) ?? tenantDefault;
        }
        return tenantDefault;
    }

    public static MaintenanceWindow? ResolveEffective(IResourceNode node, WindowSegment? measured, MaintenanceWindow? tenantDefault = null, string? group = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        MaintenanceWindow? configured = Resolve(node, tenantDefault, group);
        return Pick(configured, measured);
    }

    /// <summary>
    /// With nothing configured, wraps the segment with zero sample count and coverage; a null
    /// segment gives the conservative default.
    /// </summary>
    private static MaintenanceWindow? Pick(MaintenanceWindow? configured, WindowSegment? measured)
        => configured ?? ResolvedWindow.FromMeasured(new MeasuredWindow(measured, 0, 0)).Window;

    public static async Task<MaintenanceWindow?> ResolveEffectiveAsync(IResourceNode node, Func<Task<WindowSegment?>> measuredProvider, MaintenanceWindow? tenantDefault = null, string? group = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(measuredProvider);
        MaintenanceWindow? configured = Resolve(node, tenantDefault, group);
        // Returning here skips the provider call entirely.
        if (configured is not null) return configured;
        return Pick(configured, await measuredProvider().ConfigureAwait(false));
    }

    public static async Task<ResolvedWindow> ResolveEffectiveDetailedAsync(IResourceNode node, Func<Task<MeasuredWindow>> measuredProvider, MaintenanceWindow? tenantDefault = null, string? group = null)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(measuredProvider);

        MaintenanceWindow? configured = Resolve(node, tenantDefault, group);
        // A configured window reports zero samples and coverage, since nothing was measured.
        if (configured is not null) return new ResolvedWindow(configured, ResolvedWindow.Configured, 0, 0);
        return ResolvedWindow.FromMeasured(await measuredProvider().ConfigureAwait(false));
    }
}

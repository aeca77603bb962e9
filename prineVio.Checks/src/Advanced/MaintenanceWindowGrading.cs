using prineVio.Contracts;
using prineVio.Maintenance;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Lowers a finding's severity band by one level when the probed resource is
/// inside a configured maintenance window. Applied after a check has already
/// produced its grade — this is the single place the "reduce severity during
/// maintenance" rule lives, rather than baked into each check's own severity
/// constants.
/// </summary>
public static class MaintenanceWindowGrading
{
    /// <summary>
    /// Negative so that Shift moves the grade one band toward less severe.
    /// </summary>
    private const int BandsWhileOpen = -1;

    /// <summary>
    /// Returns the (possibly reduced) grade plus the matched window (null
    /// when no window is open for this node, or none is configured at all).
    /// </summary>
    public static (double Grade, MaintenanceWindow? Window) Adjust(
        IResourceNode node,
        double grade,
        DateTimeOffset nowUtc,
        string? group = null)
    {
        ArgumentNullException.ThrowIfNull(node);

        var window = MaintenanceWindowResolver.Resolve(node, group: group);
        // A configured but closed window returns null as well, so callers cannot tell "no window"
        // from "window not open now".
        if (window is null || !window.IsOpen(nowUtc))
            return (grade, null);

        return (SeverityLevels.Shift(grade, bands: BandsWhileOpen), window);
    }

    /// <summary>
    /// Human-readable explanation suitable for a finding's ScoreDetails/
    /// OutputTooltip. The window's own description is included so an operator
    /// can tell which configured window suppressed it.
    /// </summary>
    public static string Explain(MaintenanceWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        return "Severity reduced by one level because the maintenance window ("
            + window.Describe() + ") is open.";
    }
}

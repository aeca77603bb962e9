namespace prineVio.Core.Models;

/// <summary>
/// Turns a server's maintenance plan state into the words the single-server page shows.
///
/// Plain text only, so the copy stays in one place and the page stays a thin renderer.
/// </summary>
public static class MaintenancePlanPresenter
{
    /// <summary>Text for a plan that could not be worked out, keyed off the reason.</summary>
    /// <remarks>An unmapped reason falls back to a generic line rather than throwing --
    /// the page must keep rendering even if a new reason code appears before the copy is added.</remarks>
    public static string DescribeUnavailable(string reason) =>
        reason switch
        {
            "CatalogueUnresolved" =>
                "We couldn't read the list of checks, so we can't say what needs maintaining here. Try again shortly.",
            "MaintenanceDisabled" =>
                "Index maintenance is switched off for this server. Turn it on from the Index maintenance page's settings.",
            _ =>
                "We couldn't work out this server's maintenance plan right now.",
        };

    /// <summary>Severity tone for a plan that could not be worked out, keyed off the reason.</summary>
    public static Tone ToneOf(string reason) =>
        reason switch
        {
            // Every reason is informational -- maintenance being off and the catalogue being
            // momentarily unreadable are both things the operator can resolve, not faults.
            _ => Tone.Informational,
        };

    /// <summary>Severity tone of an unavailable-plan message.</summary>
    public enum Tone
    {
        /// <summary>A neutral informational note.</summary>
        Informational,
        /// <summary>A fault the operator should act on.</summary>
        Fault,
    }
}

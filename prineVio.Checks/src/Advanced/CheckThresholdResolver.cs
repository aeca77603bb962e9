using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Selects the correct warning/critical thresholds for a check from its
/// <see cref="CheckThresholds"/> catalogue.
/// </summary>
/// <remarks>
/// <para>
/// Resolution layers three things, in priority order:
/// </para>
/// <list type="number">
///   <item><description>A per-server warning / critical override, when present.</description></item>
///   <item><description>The profile override for the node's resolved
///   workload profile, when <see cref="CheckThresholds.ByProfile"/> is
///   populated.</description></item>
///   <item><description>The catalogue <c>warning</c> / <c>critical</c>.</description></item>
/// </list>
/// <para>
/// <see cref="CheckThresholds.HigherIsWorse"/> is carried through unchanged.
/// It is a direction flag, not a magnitude, so it is never an override
/// target.
/// </para>
/// </remarks>
public static class CheckThresholdResolver
{
    /// <summary>
    /// Resolves the effective thresholds, or <c>null</c> when nothing applies
    /// at any layer (a non-metric signal such as on/off reports no warning).
    /// </summary>
    /// <param name="catalogue">The registry row's thresholds; may be null.</param>
    /// <param name="warningOverride">Per-server warning; null to defer.</param>
    /// <param name="criticalOverride">Per-server critical; null to defer.</param>
    /// <param name="node">
    /// The monitored node, whose profile resolves the profile override.
    /// Null falls back to the catalogue value alone, which keeps the method
    /// callable with only the catalogue in scope.
    /// </param>
    public static CheckThresholds? Resolve(
        CheckThresholds? catalogue,
        double? warningOverride,
        double? criticalOverride,
        IResourceNode? node)
    {
        ProfileThresholds? profileOverride = null;
        // The profile layer is consulted only when both a node and a non-empty ByProfile map are
        // present, and a missing node skips it entirely.
        if (node is not null && catalogue?.ByProfile is { Count: > 0 } byProfile)
        {
            var profileKey = WorkloadProfileResolver.ToStoredValue(
                WorkloadProfileResolver.Resolve(node));

            // Case-insensitive match on the stored profile name.
            foreach (var pair in byProfile)
            {
                // The first matching key wins, so if the map holds keys that differ only in case,
                // the enumeration order decides which one applies.
                if (string.Equals(pair.Key, profileKey, StringComparison.OrdinalIgnoreCase))
                {
                    profileOverride = pair.Value;
                    break;
                }
            }
        }

        // Each bound falls through the layers on its own, so a server override of warning alone
        // still takes critical from the profile or the catalogue. For example, overrides of (70,
        // null) with a profile critical of 90 give 70 and 90.
        var warning = warningOverride ?? profileOverride?.Warning ?? catalogue?.Warning;
        var critical = criticalOverride ?? profileOverride?.Critical ?? catalogue?.Critical;

        // Null is returned only when both bounds are absent at every layer, and one bound alone
        // still yields a result.
        if (warning is null && critical is null)
        {
            return null;
        }

        // ByProfile is deliberately not copied onto the resolved value. A
        // consumer that asks "which profile applies" already has the node;
        // carrying both the map and a node-derived answer would invite them
        // to disagree.
        return new CheckThresholds
        {
            Warning = warning,
            Critical = critical,
            Info = catalogue?.Info,
            HigherIsWorse = catalogue?.HigherIsWorse ?? true,
            Unit = catalogue?.Unit,
            ByProfile = null,
        };
    }
}

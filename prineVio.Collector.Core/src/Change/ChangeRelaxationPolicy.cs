namespace prineVio.Collector.Core.Change;

using prineVio.Contracts;

/// <summary>
/// The source-aware backstop-relaxation policy — who EARNS a long reconcile interval,
/// and which of those may use it NOW.
///
/// <para>
/// A connector earns the relaxation only when it is change-driven, has a positive
/// reconcile interval, its event source is readable and its events really route to it.
/// An earned connector is honoured only while its event source is healthy.
/// </para>
/// </summary>
public static class ChangeRelaxationPolicy
{
    /// <summary>
    /// The set of script ids whose configured interval is EARNED — change-driven, a
    /// positive interval, a readable event source, and an event path that really routes
    /// to the connector. PURE.
    /// </summary>
    public static IReadOnlySet<string> Earned(
        IReadOnlyList<ConnectorScript> catalogue,
        IReadOnlySet<ScriptChangeSource> readableSources)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(readableSources);

        var earned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in catalogue)
        {
            // All four checks must pass; the first failing one skips the script.
            if (!script.IsChangeDriven)
            {
                continue;
            }

            // A null interval and a zero or negative interval are treated the same: not earned.
            if (script.ReconciliationIntervalSeconds is not { } seconds || seconds <= 0)
            {
                continue;
            }

            // A script with source Both is judged by its realtime member here and in the routing
            // check.
            if (!readableSources.Contains(EventSourceOf(script)))
            {
                continue;
            }

            if (!ChangeInvalidationRouter.IsRoutableBy(script, EventSourceOf(script)))
            {
                continue;
            }

            earned.Add(script.ScriptId);
        }

        return earned;
    }

    /// <summary>
    /// Of the EARNED, the ones whose event source is healthy at decision time.
    /// </summary>
    public static IReadOnlySet<string> HonouredNow(
        IReadOnlyList<ConnectorScript> catalogue,
        IReadOnlySet<string> earned,
        IReadOnlySet<ScriptChangeSource> healthySources)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(earned);
        ArgumentNullException.ThrowIfNull(healthySources);

        // With nothing earned or no healthy source, no script can qualify, so the catalogue walk
        // is skipped.
        if (earned.Count == 0 || healthySources.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var honoured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in catalogue)
        {
            // Iterating the catalogue, not the earned set, drops earned ids that are no longer in
            // the catalogue.
            if (earned.Contains(script.ScriptId) && IsWatched(script, healthySources))
            {
                honoured.Add(script.ScriptId);
            }
        }

        return honoured;
    }

    /// <summary>
    /// Despite the parameter name, HonouredNow passes the healthy set here.
    /// </summary>
    private static bool IsWatched(ConnectorScript script, IReadOnlySet<ScriptChangeSource> readableSources)
        => readableSources.Contains(EventSourceOf(script));

    /// <summary>
    /// The source whose EVENTS decide: <c>Both</c> rides its realtime member.
    /// </summary>
    private static ScriptChangeSource EventSourceOf(ConnectorScript script)
        => script.ChangeSource == ScriptChangeSource.Both ? ScriptChangeSource.Realtime : script.ChangeSource;
}

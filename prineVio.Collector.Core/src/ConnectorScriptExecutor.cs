using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alvavan.Shared.Logging;
using prineVio.Collector.Core.Change;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using prineVio.Database;

namespace prineVio.Collector.Core;

public partial class ConnectorScriptExecutor
{
    private readonly IAfLogger<ConnectorScriptExecutor> _logger;

    // The cadence a target's scripts run on when neither the caller nor the script
    // supplies a positive interval of its own.
    public const int DefaultScriptCadenceSeconds = 300;

    /// <summary>
    /// Default minimum of the per-script timeout on a quiet-window execution.
    /// </summary>
    public const int DefaultQuietWindowMinTimeoutSeconds = 900;

    /// <summary>
    /// Default maximum of the per-script timeout on a quiet-window execution.
    /// </summary>
    public const int DefaultQuietWindowMaxTimeoutSeconds = 14400;

    /// <summary>
    /// The timeout ceiling for a per-table or per-index script that runs on the cadence
    /// without a timeout of its own.
    /// </summary>
    internal const int MetadataCadenceTimeoutSeconds = 10;

    /// <summary>
    /// Prepended to a quiet-window script: the collector's session becomes the preferred
    /// deadlock victim and gives up a lock wait after five seconds instead of blocking
    /// other work on the server.
    /// </summary>
    private const string QuietWindowSqlPreamble =
        "SET DEADLOCK_PRIORITY LOW;\nSET LOCK_TIMEOUT 5000;\n";

    /// <summary>
    /// How many consecutive collections a column must come back NULL on every row before
    /// it is reported as a permission gap rather than observed.
    /// </summary>
    public const int NullColumnConfirmationCycles = 2;

    /// <summary>
    /// Script + column pairs already warned about because the column is metricOnly but
    /// emitted no metric. A broken mapping is announced once, not every cycle.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
        _warnedSilentMetricDropKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-target record of Availability Group ownership, remembered between cycles.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AgOwnershipSnapshot>
        _agOwnership = new(StringComparer.OrdinalIgnoreCase);

    public ConnectorScriptExecutor(IAfLogger<ConnectorScriptExecutor> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A script's timeout, defaulting to 30s when unset or not positive.
    /// </summary>
    private static int EffectiveTimeoutSeconds(ConnectorScript script)
        => script.TimeoutSeconds is > 0 ? script.TimeoutSeconds.Value : 30;

    /// <summary>
    /// The timeout a script runs under once a quiet-window profile's bounds are applied.
    /// </summary>
    /// <param name="raiseToFloor">
    /// Whether to apply the profile's minimum as well as its maximum.
    /// </param>
    internal static int EffectiveTimeoutSeconds(
        ConnectorScript script,
        QuietWindowRunProfile? profile,
        bool raiseToFloor = true)
    {
        // The profile-free form already turns an unset or non-positive timeout into 30s, so the
        // clamp below always starts from a positive value.
        var timeout = EffectiveTimeoutSeconds(script);
        if (profile is null)
        {
            return timeout;
        }
        // Without raising to the floor the lower bound is one second, so only the ceiling bites; a
        // script first routed to the quiet window is otherwise lifted to the window's minimum.
        // Example: a 30s script under a 900..14400 profile runs at 900s when raised, 30s when not.
        var floor = raiseToFloor ? profile.MinTimeoutSeconds : 1;
        // Math.Clamp throws when the floor exceeds the ceiling, so a profile must keep
        // MinTimeoutSeconds no greater than MaxTimeoutSeconds.
        return Math.Clamp(timeout, floor, profile.MaxTimeoutSeconds);
    }

    /// <summary>
    /// Qualifies a script's SQL with the quiet-window session preamble — see
    /// <see cref="QuietWindowSqlPreamble" />. A script that already sets both
    /// DEADLOCK_PRIORITY and LOCK_TIMEOUT itself is left alone.
    /// </summary>
    private static string ApplyQuietWindowPreamble(string sql)
    {
        // Both settings must already be present to skip the preamble; a script that sets only one
        // still gets both prepended, and its own later SET wins for that one.
        return sql.Contains("DEADLOCK_PRIORITY", StringComparison.OrdinalIgnoreCase)
            && sql.Contains("SET LOCK_TIMEOUT", StringComparison.OrdinalIgnoreCase)
                ? sql
                : QuietWindowSqlPreamble + sql;
    }

    private static string? StableName(object value)
    {
        // DBNull would otherwise format as an empty name rather than "no value".
        return value is null || value is DBNull
            ? null
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sets the identity key on <paramref name="externalId"/>'s resource if the per-row value
    /// is non-null and the resource already exists without one. The first row that supplies
    /// a key wins; later rows leave it in place.
    /// </summary>
    private static void FillIdentityKey(CollectionPayload payload, string externalId, string? identityKey)
    {
        // A null key never overwrites or clears an existing one.
        if (identityKey is null) return;
        // A linear scan over every resource in the payload; callers hold the payload lock while it
        // runs.
        var existing = payload.Resources.FirstOrDefault(x => string.Equals(
            x.ExternalId, externalId, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && existing.IdentityKey is null)
        {
            existing.IdentityKey = identityKey;
        }
    }

    /// <summary>
    /// Column index of the source column a mapping projects onto
    /// <paramref name="attributePath"/>, or -1 when the script does not declare one.
    /// </summary>
    private static int DeclaredColumnIndex(
        IReadOnlyDictionary<string, int> columnIndex, ResultMappingParser.ParsedMapping mapping, string attributePath)
    {
        foreach (var (colName, attrMap) in mapping.Attributes)
        {
            if (string.Equals(attrMap.AttributePath, attributePath, StringComparison.OrdinalIgnoreCase))
            {
                // The first attribute mapping for the path decides; a mapped column missing from
                // the result set yields -1 rather than trying later mappings.
                return columnIndex.TryGetValue(colName, out var idx) ? idx : -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// Reads a column's value from the current row as text, or null when the column is absent
    /// from the result set or the value is NULL.
    /// </summary>
    private static string? ReadAt(DbDataReader reader, int columnIndex)
    {
        // A negative index stands for a column the script does not declare, so ReadAt can be
        // called unconditionally with the result of DeclaredColumnIndex.
        if (columnIndex < 0 || reader.IsDBNull(columnIndex)) return null;
        return StableName(reader.GetValue(columnIndex));
    }

    private static bool IsTruthy(string? value)
        => value is not null && TypedAttributeValue.TryParseBool(value.Trim(), out var parsed) && parsed;

    /// <summary>
    /// The key and display name of a server's root resource. An anchor GUID names it when
    /// present; a loopback data source falls back to the name the server reports; otherwise
    /// the normalised data source is used.
    /// </summary>
    internal static (string RootKey, string DisplayName) ResolveServerRootIdentity(
        string dataSource, Guid anchorGuid, string? friendlyName, string? reportedServerName)
    {
        var normalized = DatabaseConnectionFactory.NormalizeDataSource(dataSource);
        var reported = reportedServerName?.Trim();
        // An anchored target keeps the GUID as its key whatever its data source, so renaming the
        // host or connection string leaves the root identity unchanged.
        if (anchorGuid != Guid.Empty)
        {
            return (anchorGuid.ToString("D"),
                !string.IsNullOrWhiteSpace(friendlyName) ? friendlyName.Trim() : normalized);
        }
        // A loopback address names every machine alike, so the server's own reported name is used
        // to keep roots from different hosts apart.
        if (DatabaseConnectionFactory.IsCanonicalLoopback(normalized) && !string.IsNullOrEmpty(reported))
        {
            return (reported, reported);
        }
        // The key is always the normalised form, while the display keeps the data source as typed
        // (trimmed) when one was given.
        return (normalized, string.IsNullOrWhiteSpace(dataSource) ? normalized : dataSource.Trim());
    }

    /// <summary>
    /// True when a script's leaf rows hang directly off its execution scope: every
    /// navigation step (if any) names the execution resource type itself.
    /// </summary>
    internal static bool LeafHangsDirectlyOffExecutionScope(ConnectorScript script)
    {
        ArgumentNullException.ThrowIfNull(script);
        var scope = script.ExecutionResourceType;
        if (string.IsNullOrEmpty(scope))
        {
            return false;
        }
        // A script whose target is its own execution scope has no leaf below that scope.
        if (string.Equals(script.TargetResourceType, scope, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var navigationPath = script.ResultMapping?.ResourceIdentifier?.NavigationPath;
        if (navigationPath is null || navigationPath.Count == 0)
        {
            return true;
        }
        // An empty path has no intermediate steps, so the leaf sits straight under the scope; any
        // step naming another type adds a level between them.
        return navigationPath.All(step => string.Equals(step.ResourceType, scope, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a script that was rerouted to the quiet window is skipped on this dispatch.
    /// On a windowed dispatch only the forced scripts run.
    /// </summary>
    internal static bool SkipAsRerouted(
        string scriptId,
        IReadOnlySet<string> reroutedHere,
        IReadOnlySet<string>? forceScriptIds,
        bool isWindowedDispatch)
    {
        // Scripts not remembered for the quiet window always run on any dispatch.
        if (!reroutedHere.Contains(scriptId))
        {
            return false;
        }
        if (isWindowedDispatch)
        {
            // On the quiet-window dispatch a rerouted script runs only when it was forced; on a
            // cadence dispatch it is always skipped.
            return !(forceScriptIds?.Contains(scriptId) ?? false);
        }
        return true;
    }

    /// <summary>
    /// The scripts whose interval has elapsed since they were last evaluated. Forced scripts
    /// always run; a relaxable script waits at least its reconciliation interval.
    /// </summary>
    internal static List<ConnectorScript> SelectDueScripts(
        IReadOnlyList<ConnectorScript> familyMatched,
        IReadOnlyDictionary<string, DateTime> lastRunByScript,
        DateTime nowUtc,
        int cadenceSeconds,
        out int skippedNotDue,
        IReadOnlySet<string>? forceScriptIds = null,
        IReadOnlySet<string>? relaxableScriptIds = null)
    {
        var due = new List<ConnectorScript>(familyMatched.Count);
        skippedNotDue = 0;
        // A zero or negative cadence falls back to 300 seconds.
        var cadence = cadenceSeconds > 0 ? cadenceSeconds : DefaultScriptCadenceSeconds;
        foreach (var script in familyMatched)
        {
            // Forced scripts bypass the interval check and the not-due count.
            if (forceScriptIds is not null && forceScriptIds.Contains(script.ScriptId))
            {
                due.Add(script);
                continue;
            }
            // A script with no recorded evaluation has never run here and is always due.
            if (lastRunByScript.TryGetValue(script.ScriptId, out var lastRun))
            {
                var elapsed = nowUtc - lastRun;
                // The script's own interval takes precedence over the target cadence.
                var interval = script.DeclaredIntervalSeconds > 0 ? script.DeclaredIntervalSeconds : cadence;
                if (relaxableScriptIds is not null
                    && relaxableScriptIds.Contains(script.ScriptId)
                    && script.ReconciliationIntervalSeconds is > 0)
                {
                    // Relaxing can only lengthen the interval, never shorten it. Example: a 300s
                    // script with a 3600s reconciliation interval waits 3600s when relaxable.
                    interval = Math.Max(interval, script.ReconciliationIntervalSeconds.Value);
                }
                // A negative elapsed time (last run recorded in the future, e.g. after a clock
                // step back) counts as due rather than blocking the script until the clock catches
                // up.
                if (elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromSeconds(interval))
                {
                    skippedNotDue++;
                    continue;
                }
            }
            due.Add(script);
        }
        return due;
    }
}

/*
 * Runs one collection cycle for a database target and returns the CollectionPayload it built.
 * ExecuteAsync resolves the server's identity and variant labels, then filters scripts by family,
 * cadence, quiet-window routing, remembered denials and privileges. Each remaining script runs
 * through the per-index, per-table, per-database or single-shot path. Around each run it snapshots
 * payload counts, classifies the script's failures as failed, denied, timed out or deferred, and
 * folds the outcome into per-cycle sets seeded from the ScriptRunStore's target state. After
 * scripts and ad-hoc queries it emits permission-gap, listener and recovery events, persists the
 * state in one pass, declares enumerated scopes and saves Availability Group ownership for the
 * next cycle.
 */
using Alvavan.Shared.Logging;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Change;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using prineVio.Database;
using System.Collections.Concurrent;

namespace prineVio.Collector.Core;

public partial class ConnectorScriptExecutor
{
    /// <summary>
    /// Executes every active ConnectorScript whose connector family matches the target's
    /// engine and that is due this cycle, with each script's SQL resolved to the variant
    /// for the detected server version.
    /// <para>
    /// When <paramref name="privilegeProbe"/> is supplied, scripts whose
    /// RequiredPrivileges are not present are skipped and surfaced as a single
    /// permission-gap event on the payload.
    /// </para>
    /// </summary>
    public async Task<CollectionPayload> ExecuteAsync(
        DatabaseTarget target,
        IReadOnlyList<ConnectorScript> scripts,
        string? agentInstanceId = null,
        CancellationToken ct = default,
        PrivilegeProbe? privilegeProbe = null,
        IReadOnlyList<ResourceDefaultDto>? resourceDefaults = null,
        ScriptRunStore? scriptRunStore = null,
        IReadOnlySet<string>? forceScriptIds = null,
        bool summaryOnly = false,
        int scriptCadenceSeconds = DefaultScriptCadenceSeconds,
        QuietWindowRunProfile? quietWindowProfile = null,
        ChangeScope? changeScope = null,
        IReadOnlySet<string>? relaxableScriptIds = null,
        ServerVariantSnapshot? serverVariant = null)
    {
        // Normalised once; every comparison, external ID and resource type name below uses this
        // token.
        var dbType = DatabaseConnectionFactory.Normalize(target.Type);
        // The resource type NAME for the engine, qualified with the db scope
        // ("db.mssql", "db.postgres").
        var resourceTypeName = $"db.{dbType}";
        // May be null for an engine with no entry, which later disables table and child scope
        // declarations through the null containerType.
        var engine = DatabaseEngine.For(dbType);
        var payload = new CollectionPayload
        {
            AgentInstanceId = agentInstanceId,
            Source = $"connector:{dbType}",
        };

        // One lock object guards the payload and every per-cycle collection that fan-out callbacks
        // write to.
        var payloadLock = new object();
        // Case-insensitive, so external IDs differing only in case count as one resource for the
        // whole cycle.
        var addedResources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeded from the snapshot saved for this target name at the end of the previous cycle; it
        // is written back at the end only when the new snapshot is non-null.
        var agOwnership = AgDatabaseOwnership.Seed(
            _agOwnership.GetValueOrDefault(target.Name), DateTime.UtcNow);

        // A complete variant snapshot already carries the server version and the
        // attributes the variant labels resolve against, so no connection is opened
        // to read them.
        string? serverVersion;
        IReadOnlyDictionary<string, string> resolveAttrs;
        string serverId;
        // IsComplete gates this path; an incomplete snapshot still opens a connection to read
        // version and attributes.
        if (serverVariant is not null && serverVariant.IsComplete)
        {
            serverVersion = serverVariant.ServerVersion;
            resolveAttrs = serverVariant.ResolveAttributes;
            // The root resource is added before any script, so its servername and version
            // attributes are the first in the payload and later lookups find them first.
            serverId = EmitServerRootIdentity(resolveAttrs,
                serverVariant.ServerVersion, serverVariant.DataSource);
        }
        else
        {
            // The connection lives only for this else block and is disposed before scripts run;
            // each script opens its own session.
            await using var conn = await DatabaseConnectionFactory.CreateAndOpenAsync(
                dbType, target.ConnectionString, ct);
            serverVersion = conn.ServerVersion;
            resolveAttrs = await ServerVariantProbe.CollectAttributesAsync(conn, dbType, ct);
            serverId = EmitServerRootIdentity(resolveAttrs,
                conn.ServerVersion, conn.DataSource);
        }
        // No resource GUID on the target → a deterministic name-derived GUID, so the
        // server keeps the same identity on every cycle.
        var serverRootGuid = target.ResourceGuid != Guid.Empty
            ? target.ResourceGuid
            : GuidUtility.FromTenantKey(serverId);

        // Summary-only collection projects the server's identity and stops before any scripts.
        if (summaryOnly)
        {
            // Only SQL Server gets identity attributes and a host resource here; other engines
            // return just the root resource and its two attributes.
            if (string.Equals(dbType, "mssql", StringComparison.OrdinalIgnoreCase))
            {
                EmitDiscoveredMssqlIdentity(payload, serverId, resourceTypeName, dbType, target, resolveAttrs);
            }
            _logger.LogInformation("Summary-only collection for discovered {Type} '{Name}' — projected identity; full collection begins once it's adopted for monitoring.",
                dbType, target.Name);
            return payload;
        }

        // instanceAnchored comes back from the resolver and also steers
        // ScriptVariantResolver.GetSql below.
        var labels = ResourceDefaultResolver.ResolveCandidateLabels(
            resourceDefaults, resolveAttrs, out var instanceAnchored);
        // resolvedServerType is the first label; the wide form used for logging takes the last
        // label unless the match was instance-anchored. With labels [A, B, C] and no anchor: A and
        // C.
        var resolvedServerType = labels.Count > 0 ? labels[0] : dbType;
        var resolvedServerTypeWide = instanceAnchored || labels.Count <= 0 ? resolvedServerType : labels[^1];
        // Filled only after both resolved types were computed, so an empty result still reports
        // dbType while GetSql receives at least the engine token.
        if (labels.Count == 0) labels = [dbType];

        // Compared with dbType to tell a real variant match from the fallback; the outcome only
        // changes the log level.
        if (!string.Equals(resolvedServerType, dbType, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "Resolved server type '{Label}' from version '{Version}' for target {Name}",
                resolvedServerTypeWide, serverVersion, target.Name);
        }
        else
        {
            _logger.LogDebug(
                "No variant matched version '{Version}' for target {Name}; using engine token '{Engine}'",
                serverVersion, target.Name, dbType);
        }

        // The candidate set for everything below: active, either on the cadence or forced, in this
        // engine's family, ordered by Priority. OrderBy is stable, so equal priorities keep their
        // input order.
        var dueScripts = scripts
            .Where(s => s.IsActive
                && (s.RunsOnCadence || forceScriptIds?.Contains(s.ScriptId) == true)
                && MatchesTargetConnectorFamily(s, dbType))
            .OrderBy(s => s.Priority)
            .ToList();

        // The target's execution state, read once per cycle: last runs, last evaluations,
        // denials, timeouts, failures and NULL-column streaks.
        var forceRequested = forceScriptIds is { Count: > 0 };
        var cycleStartUtc = DateTime.UtcNow;
        // Read once with the cycle start time; all later decisions in this cycle use this snapshot
        // rather than reading the store again.
        var targetState = scriptRunStore is not null
            ? scriptRunStore.GetTargetState(target.Name, cycleStartUtc)
            : ScriptRunStore.TargetScriptState.None;
        var lastEvaluated = targetState.LastEvaluated;
        var lastRunByScript = targetState.LastRuns;
        // Due-ness is measured from the last evaluation time, not the last run, so a script
        // recorded as evaluated without new data still waits its interval.
        var dueScripts2 = SelectDueScripts(dueScripts, lastEvaluated, cycleStartUtc,
            scriptCadenceSeconds, out var skippedNotDue, forceScriptIds, relaxableScriptIds);
        if (skippedNotDue > 0)
        {
            _logger.LogDebug("{Count} script(s) on '{Target}' not due this tick — the fixed collection cadence hasn't elapsed since last run.",
                skippedNotDue, target.Name);
        }

        // Skipped scripts are collected into a single permission-gap event so operators
        // see one actionable summary.
        var permissionMissingLines = new List<string>();
        var permissionMissingGrants = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var permissionGapScriptIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        // This pass covers the whole candidate set, not only scripts due this tick, so the
        // permission summary lists every probe-blocked script on each cycle.
        if (privilegeProbe is not null
            && !privilegeProbe.ProbeUnsupported)
        {
            foreach (var script in dueScripts)
            {
                // A script with no required privileges never appears here.
                if (script.RequiredPrivileges is { Count: > 0 }
                    && !privilegeProbe.Satisfies(script.RequiredPrivileges, out var missing))
                {
                    // One line per script; the grant set de-duplicates privileges missing for
                    // several scripts.
                    permissionMissingLines.Add($"{script.ScriptId}: needs " +
                        string.Join(", ", missing.Select(m => m.DisplayName)));
                    permissionGapScriptIds.Add(script.ScriptId);
                    foreach (var m in missing) permissionMissingGrants.Add(m.DisplayName);
                }
            }
        }

        // Scripts the engine recently denied on permissions are not re-run; they stay in
        // the permission-gap summary until the denial ages out.
        var deniedScripts = targetState.Denied;
        // Like the probe pass, this covers all candidate scripts, so a remembered denial is
        // reported on every cycle it stays in the target state.
        foreach (var s in dueScripts)
        {
            if (deniedScripts.Contains(s.ScriptId))
            {
                permissionMissingLines.Add($"{s.ScriptId}: the collector's login was denied access to the data it reads");
                permissionGapScriptIds.Add(s.ScriptId);
                permissionMissingGrants.Add(DeniedGrantDisplayName(s));
            }
        }

        // Scripts that timed out here are collected in the server's quiet window instead.
        var quietWindowRemembered = targetState.QuietWindow;
        // Remembered quiet-window scripts from the candidate set; they are reported in
        // QuietWindowScriptIds whether or not they run on this dispatch.
        var quietWindowRoutedScriptIds = dueScripts.Where(s => quietWindowRemembered.Contains(s.ScriptId))
            .Select(s => s.ScriptId).ToList();

        // Objects a script failed to collect on earlier cycles.
        var uncollectedByScript = dueScripts
            .Where(s => targetState.Uncollected.ContainsKey(s.ScriptId))
            .ToDictionary(s => s.ScriptId, s => targetState.Uncollected[s.ScriptId], StringComparer.OrdinalIgnoreCase);

        var runnableScripts = new List<ConnectorScript>(dueScripts2.Count);
        var skippedScriptIds = new List<string>();

        foreach (var s in dueScripts2)
        {
            // Check order matters: rerouting first, so a rerouted script is not also counted as
            // permission-skipped; then remembered denial; then the live probe.
            if (SkipAsRerouted(s.ScriptId, quietWindowRemembered, forceScriptIds, quietWindowProfile is not null))
            {
                _logger.LogDebug(
                    "Skipping script '{ScriptId}' on {Target} on the cadence — it times out here and is collected in the server's quiet window instead.",
                    s.ScriptId, target.Name);
                continue;
            }
            if (deniedScripts.Contains(s.ScriptId))
            {
                skippedScriptIds.Add(s.ScriptId);
                _logger.LogDebug(
                    "Skipping script '{ScriptId}' on {Target} — the engine denied it on permissions within the last {Hours}h.",
                    s.ScriptId, target.Name, ScriptRunStore.DenialRetryWindow.TotalHours);
                continue;
            }
            // No probe, or no required privileges: the script runs unchecked.
            if (privilegeProbe is null || s.RequiredPrivileges is not { Count: > 0 })
            {
                runnableScripts.Add(s);
                continue;
            }
            // Asks the same probe again as the summary pass did; the missing list here feeds only
            // the log line.
            if (privilegeProbe.Satisfies(s.RequiredPrivileges, out var missing))
            {
                runnableScripts.Add(s);
            }
            else
            {
                skippedScriptIds.Add(s.ScriptId);
                _logger.LogWarning(
                    "Skipping script '{ScriptId}' on {Target} — missing {Count} privilege(s): {Missing}",
                    s.ScriptId, target.Name, missing.Count,
                    string.Join(", ", missing.Select(m => $"{m.Scope}.{m.Type}:{m.DisplayName}")));
            }
        }

        if (skippedScriptIds.Count > 0)
        {
            _logger.LogInformation(
                "Skipped {Count} script(s) on '{Target}' due to missing privileges. Either grant the privileges to the collector's login or rebind the server on the Collectors page to a connection that holds them.",
                skippedScriptIds.Count, target.Name);
        }

        // runnableCount includes scripts that later resolve no SQL; executedCount counts only
        // those that did.
        var runnableCount = runnableScripts.Count;
        var nullVariantCount = 0;
        var executedCount = 0;

        // Per-cycle updates, persisted to the run store once after every script has run.
        var lastRunUpdates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var cadenceEvaluatedUpdates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var previouslyFailing = targetState.Failing;
        var newlyFailingScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recoveredScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var newlyDeniedScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var clearedDeniedScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var timeoutStreaks = targetState.TimeoutStreaks;
        var timedOutScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var newlyReroutedScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recoveredFromTimeoutScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uncollectedUpdates = new Dictionary<string, ScriptRunStore.UncollectedObjects>(StringComparer.OrdinalIgnoreCase);
        var recoveredUncollectedScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Previous streak counts and column lists, read-only here; DecideNullColumnStreak turns
        // them into entries of the update map below.
        var nullColumnStreaks = targetState.NullColumnStreaks;
        var nullColumnColumns = targetState.NullColumnColumns;
        var nullColumnStreakUpdates = new Dictionary<string, (int, IReadOnlyList<string>)>(StringComparer.OrdinalIgnoreCase);
        var nullColumnClearedScripts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Written from fan-out callbacks under payloadLock and read after the loop to declare
        // enumerated scopes.
        var enumeratedTablesByDb = new Dictionary<string, (DateTime, List<string>)>(StringComparer.OrdinalIgnoreCase);
        var enumeratedChildrenByDbAndType = new Dictionary<(string, string), (DateTime, List<string>)>();
        // Must match the container type the execution paths use to build IDs; null when no engine
        // was found.
        var containerType = engine?.ContainerResourceType;
        var tableResourceType = containerType is not null ? $"{containerType}.table" : null;

        // Scripts skipped on permissions were still evaluated this cycle, and end any
        // in-progress failure they were reporting.
        foreach (var skippedId in skippedScriptIds)
        {
            cadenceEvaluatedUpdates[skippedId] = cycleStartUtc;
            MarkRecovered(skippedId);
        }
        // Non-forced rerouted scripts end any in-progress failure but are not marked evaluated, so
        // cadence selection keeps treating them as due.
        foreach (var routedId in quietWindowRoutedScriptIds.Where(id => forceScriptIds?.Contains(id) != true))
        {
            MarkRecovered(routedId);
        }

        var cancelled = false;
        // Scripts run one after another in the priority order set above.
        foreach (var script in runnableScripts)
        {
            // Cancellation between scripts leaves the remaining ones unrun and unrecorded;
            // cancelled marks the payload Incomplete at the end.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            // The cursor is the last run time, which for a timestamped single-shot script is the
            // newest source timestamp it saw rather than a run start.
            var since = lastRunByScript.TryGetValue(script.ScriptId, out var cursor)
                ? cursor
                : (DateTime?)null;

            var sql = ScriptVariantResolver.GetSql(script, labels, target.TopN, since, instanceAnchored);
            // Empty SQL means no variant applies to this server's labels.
            if (string.IsNullOrEmpty(sql))
            {
                nullVariantCount++;
                // No SQL for this server type: recorded as evaluated, and it ends any
                // in-progress failure.
                cadenceEvaluatedUpdates[script.ScriptId] = cycleStartUtc;
                MarkRecovered(script.ScriptId);
                continue;
            }

            executedCount++;
            // A quiet-window dispatch runs the forced scripts with the window's preamble
            // and timeout bounds.
            var runInQuietWindow = quietWindowProfile is not null
                && forceScriptIds?.Contains(script.ScriptId) == true;
            // The preamble is not added when the SQL already sets both DEADLOCK_PRIORITY and
            // LOCK_TIMEOUT.
            if (runInQuietWindow)
            {
                sql = ApplyQuietWindowPreamble(sql);
            }
            // Worked example: a script with no timeout of its own starts at 30s; under a profile
            // with the 900/14400 defaults it becomes 900 when it is remembered for the quiet
            // window, and stays 30 when it is not. Without a profile the flag has no effect.
            var commandTimeoutSeconds = EffectiveTimeoutSeconds(
                script, runInQuietWindow ? quietWindowProfile : null, quietWindowRemembered.Contains(script.ScriptId));
            var metadataShaped = IsPerIndexScript(script, dbType) || IsPerTableScript(script, dbType);
            // Cadence runs of per-table or per-index scripts without their own timeout are capped
            // at MetadataCadenceTimeoutSeconds, so the default 30 becomes 10; a script with an
            // explicit timeout keeps it.
            if (!runInQuietWindow && metadataShaped && script.TimeoutSeconds is not > 0)
            {
                commandTimeoutSeconds = Math.Min(commandTimeoutSeconds, MetadataCadenceTimeoutSeconds);
            }
            // A 200 ms lock wait on the cadence; the quiet window passes null and relies on the
            // preamble's SET LOCK_TIMEOUT instead.
            int? lockTimeoutMs = runInQuietWindow ? null : 200;
            var scriptStart = DateTime.UtcNow;
            (int RowCount, DateTime? MaxSourceTimestamp)? onceResult = null;
            // A fresh failure log, coverage list and tracker per script; fan-out callbacks write
            // to them under payloadLock.
            var scriptFailures = new ScriptFailureLog();
            var threw = false;
            var coveredResourceIds = new List<string>();
            var nullColumnTracker = new NullColumnTracker();

            // Snapshot payload counts before this script runs, to measure what it emitted.
            int attrOutStart, eventOutStart, metricOutStart, logOutStart;
            // Taken under the lock and diffed after the run, these counts measure only this
            // script's output because scripts do not overlap.
            lock (payloadLock)
            {
                attrOutStart = payload.Attributes.Count;
                eventOutStart = payload.Events.Count;
                metricOutStart = payload.Metrics.Count;
                logOutStart = payload.Logs.Count;
            }

            // Null when there is no change scope this cycle or it does not narrow this script.
            var scopeForScript = ScopeFor(script, changeScope);

            try
            {
                // Branch order settles overlaps: a script that qualifies as per-index never runs
                // per-table, and per-table wins over per-database.
                if (IsPerIndexScript(script, dbType))
                {
                    _logger.LogDebug("Executing '{Id}' per-index against {Name}",
                        script.ScriptId, target.Name);
                    await ExecutePerIndexAsync(dbType, engine, target.ConnectionString, sql,
                        payload, payloadLock, addedResources, agOwnership, serverId, script,
                        scriptFailures, commandTimeoutSeconds, ct,
                        coveredResourceIds, lockTimeoutMs, nullColumnTracker);
                }
                else if (IsPerTableScript(script, dbType))
                {
                    _logger.LogDebug("Executing '{Id}' per-table against {Name}",
                        script.ScriptId, target.Name);
                    // Discovery scripts that target the table resource type also record
                    // the tables they enumerated.
                    Action<string, IReadOnlyList<(string TableName, int Rows)>>? tableConsumer = null;
                    // Only a discovery script whose target type is exactly containerType.table
                    // records enumerated tables.
                    if (script.IsDiscovery
                        && tableResourceType is not null
                        && string.Equals(script.TargetResourceType, tableResourceType, StringComparison.OrdinalIgnoreCase))
                    {
                        tableConsumer = RecordEnumeratedTables;
                    }
                    await ExecutePerTableAsync(dbType, engine, target.ConnectionString, sql,
                        payload, payloadLock, addedResources, agOwnership, serverId, script,
                        scriptFailures, commandTimeoutSeconds, ct,
                        tableConsumer, scopeForScript, coveredResourceIds,
                        lockTimeoutMs, nullColumnTracker);
                }
                else if (IsPerDatabaseScript(script, dbType))
                {
                    _logger.LogDebug("Executing '{Id}' per-database against {Name}",
                        script.ScriptId, target.Name);
                    // Unscoped discovery scripts whose leaves hang directly off the database
                    // record the leaf ExternalIds they wrote for each database.
                    Action<string, IReadOnlyCollection<string>>? databaseConsumer = null;
                    // A scoped run passes no consumer, so only a full run declares a database's
                    // child set.
                    if (script.IsDiscovery
                        && scopeForScript is null
                        && !string.IsNullOrEmpty(script.TargetResourceType)
                        && LeafHangsDirectlyOffExecutionScope(script))
                    {
                        // The target type is captured per script; entries for the same database
                        // and type accumulate across scripts in RecordEnumeratedChildren.
                        databaseConsumer = (dbName, leafIds) => RecordEnumeratedChildren(dbName, script.TargetResourceType!, leafIds);
                    }
                    await ExecutePerDatabaseAsync(dbType, engine, target.ConnectionString, sql,
                        payload, payloadLock, addedResources, agOwnership, serverId, script,
                        scriptFailures, commandTimeoutSeconds, ct,
                        scopeForScript,
                        databaseConsumer,
                        coveredResourceIds,
                        lockTimeoutMs,
                        nullColumnTracker);
                }
                else
                {
                    _logger.LogDebug("Executing '{Id}' against {Name}", script.ScriptId, target.Name);
                    var result = await ExecuteScriptOnceAsync(
                        dbType, target.ConnectionString, sql, payload, payloadLock,
                        addedResources, agOwnership, serverId, script, commandTimeoutSeconds, ct,
                        lockTimeoutMs, nullColumnTracker);
                    onceResult = result;
                    // A single-shot run covers the server root itself.
                    coveredResourceIds.Add(serverId);
                    _logger.LogDebug("Script '{Id}' returned {Rows} row(s)", script.ScriptId, result.RowCount);
                }

                // Read under the same lock the callbacks used to write the failure log.
                bool hadFailures;
                lock (payloadLock)
                {
                    hadFailures = scriptFailures.Count > 0;
                }
                // Run timestamps advance only on an unscoped run. A cursor script that failed
                // keeps its watermark; a timestamped script advances to the newest row it saw.
                if (scopeForScript is null)
                {
                    // A cursor script that hit any failure is only marked evaluated, so its
                    // since_last_run watermark stays put and the next run reads the same window
                    // again.
                    if (hadFailures && UsesSinceLastRun(script))
                    {
                        cadenceEvaluatedUpdates[script.ScriptId] = scriptStart;
                    }
                    else if (!string.IsNullOrEmpty(script.ResultMapping?.TimestampColumn) && onceResult is { } run)
                    {
                        // Only single-shot results carry a source timestamp, so a fanned-out
                        // timestamp script falls through to the later branches. E.g. rows whose
                        // newest timestamp is 10:05 set the cursor to 10:05 even if the run
                        // started at 10:07.
                        if (run.MaxSourceTimestamp is { } maxTimestamp)
                        {
                            lastRunUpdates[script.ScriptId] = maxTimestamp;
                        }
                        else if (run.RowCount > 0)
                        {
                            // Rows but no timestamp values: the run start becomes the cursor. A
                            // single-shot timestamp script with zero rows records neither a run
                            // nor an evaluation.
                            lastRunUpdates[script.ScriptId] = scriptStart;
                        }
                    }
                    else if (UsesSinceLastRun(script) && onceResult.HasValue && onceResult.Value.RowCount == 0)
                    {
                        // A cursor script that found nothing new is only marked evaluated, so its
                        // watermark stays at the last run that returned rows.
                        cadenceEvaluatedUpdates[script.ScriptId] = scriptStart;
                    }
                    else
                    {
                        // Every other unscoped run moves its cursor to the run start.
                        lastRunUpdates[script.ScriptId] = scriptStart;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this cycle's token ends the loop, and the interrupted
                // script gets no run record; an OperationCanceledException from another source
                // falls to the general catch.
                cancelled = true;
                break;
            }
            catch (Exception ex)
            {
                // A thrown exception joins the same failure log as fan-out failures, with no
                // database or table, and Partition below classifies it.
                threw = true;
                _logger.LogWarning(ex, "Script '{Id}' failed against {Name}", script.ScriptId, target.Name);
                lock (payloadLock)
                {
                    scriptFailures.Add(ex.Message, ex, null, null);
                }
            }

            List<string> permissionDeniedInThisRun, timeoutsInThisRun, deferredInThisRun, failuresInThisRun;
            lock (payloadLock)
            {
                (permissionDeniedInThisRun, timeoutsInThisRun, deferredInThisRun, failuresInThisRun) = scriptFailures.Partition();
            }
            // Denial is taken from the partitioned entries alone, whatever else went wrong in the
            // same run.
            var permissionDeniedThisScript = permissionDeniedInThisRun.Count > 0;

            int attributesAdded, emittedCount;
            lock (payloadLock)
            {
                attributesAdded = payload.Attributes.Count - attrOutStart;
                // Events counted here are those emitted while rows were processed; this script's
                // failure event is added later and is not included.
                emittedCount = attributesAdded
                    + (payload.Metrics.Count - metricOutStart)
                    + (payload.Events.Count - eventOutStart)
                    + (payload.Logs.Count - logOutStart);
            }

            // A timeout or deferral only counts as such when nothing else went wrong and
            // the script produced nothing.
            var timedOutThisScript = timeoutsInThisRun.Count > 0 && failuresInThisRun.Count == 0
                && !permissionDeniedThisScript && (threw || emittedCount == 0);
            // Deferral additionally requires no timeouts. Example: a fan-out where one database
            // timed out while others emitted attributes has emittedCount above zero and no throw,
            // so it is neither a whole-script timeout nor a deferral; its timeouts become
            // uncollected objects below.
            var deferredThisScript = deferredInThisRun.Count > 0 && timeoutsInThisRun.Count == 0
                && failuresInThisRun.Count == 0 && !permissionDeniedThisScript && (threw || emittedCount == 0);

            if (deferredThisScript)
            {
                // Marked evaluated so the script waits its interval, while its failure and denial
                // state are left as they were.
                cadenceEvaluatedUpdates[script.ScriptId] = scriptStart;
                _logger.LogDebug(
                    "Script '{ScriptId}' on {Target} was deferred — something else held the locks it needs (most often a schema change in progress). The last collected values stand and it will be retried on the next cycle. Detail: {Detail}",
                    script.ScriptId, target.Name, PayloadBuilder.FormatFailureDetails(deferredInThisRun));
            }

            if (permissionDeniedThisScript)
            {
                // Remembered denials are skipped on later cycles by the denied check above and
                // appear in the gap summary; the store receives them with the cycle start time.
                newlyDeniedScripts.Add(script.ScriptId);
                permissionMissingLines.Add($"{script.ScriptId}: " + PayloadBuilder.FormatFailureDetails(permissionDeniedInThisRun));
                permissionMissingGrants.Add(DeniedGrantDisplayName(script));
                _logger.LogWarning(
                    "Script '{ScriptId}' on {Target} was denied on permissions — not a failure. Reported as a permission gap; it won't be retried for {Hours}h. Detail: {Detail}",
                    script.ScriptId, target.Name, ScriptRunStore.DenialRetryWindow.TotalHours,
                    PayloadBuilder.FormatFailureDetails(permissionDeniedInThisRun));
            }
            else if (privilegeProbe is not null && !deferredThisScript)
            {
                // A run that was not deferred proves the grant; clear any remembered denial.
                clearedDeniedScripts.Add(script.ScriptId);
            }

            // Forced runs leave NULL-column streaks and timeout state untouched and never clear
            // uncollected objects, though a forced partial timeout still records them.
            var forced = forceScriptIds?.Contains(script.ScriptId) ?? false;

            // Columns NULL on every row collected, confirmed across consecutive cycles,
            // are reported as a permission gap.
            if (scopeForScript is null && !forced && nullColumnTracker.TotalRows > 0)
            {
                var allNullColumns = nullColumnTracker.AllNullColumns();
                if (allNullColumns.Count > 0)
                {
                    // Missing history counts as streak 0 with no columns, so the first all-NULL
                    // cycle starts a streak of 1 without reporting.
                    var previousStreak = nullColumnStreaks.TryGetValue(script.ScriptId, out var streak) ? streak : 0;
                    var previousColumns = nullColumnColumns.TryGetValue(script.ScriptId, out var knownColumns)
                        ? knownColumns
                        : Array.Empty<string>();
                    var decision = DecideNullColumnStreak(allNullColumns, previousStreak, previousColumns);
                    nullColumnStreakUpdates[script.ScriptId] = (decision.Streak, decision.Columns);
                    if (decision.ShouldReport)
                    {
                        // Only the streak's narrowed columns are named, not every column that came
                        // back NULL this cycle.
                        var columnList = string.Join("', '", decision.Columns);
                        permissionMissingLines.Add($"{script.ScriptId}: column(s) '{columnList}' returned NULL on all {nullColumnTracker.TotalRows} row(s) collected — check SELECT permission "
                            + "(or db_datareader/db_owner/db_ddladmin) on the underlying object");
                        permissionMissingGrants.Add("SELECT permission on the collected object (or db_datareader/db_owner/db_ddladmin)");
                        _logger.LogWarning(
                            "Script '{ScriptId}' on {Target} returned {Rows} row(s) with column(s) '{Columns}' NULL on every one of them for {Streak} consecutive cycle(s) — reported as a permission gap; not a failure, and no amount of retrying will change it without a GRANT.",
                            script.ScriptId, target.Name, nullColumnTracker.TotalRows, columnList, decision.Streak);
                    }
                }
                else
                {
                    // Rows came back and no column was NULL on all of them, so the stored streak
                    // is cleared; a run with zero rows changes nothing.
                    nullColumnClearedScripts.Add(script.ScriptId);
                }
            }

            // A script that timed out and collected nothing moves to the quiet window when
            // it has never completed here or timed out twice in a row.
            if (timedOutThisScript && !forced)
            {
                // Every whole-script timeout is recorded and marked evaluated; rerouting to the
                // quiet window is a separate decision below.
                timedOutScripts.Add(script.ScriptId);
                cadenceEvaluatedUpdates[script.ScriptId] = scriptStart;
                // Never completed means the target state has neither a last run nor a last
                // evaluation for the script.
                var neverCompleted = !lastRunByScript.ContainsKey(script.ScriptId)
                    && !lastEvaluated.ContainsKey(script.ScriptId);
                var previousTimeouts = timeoutStreaks.TryGetValue(script.ScriptId, out var timeoutStreak) ? timeoutStreak : 0;
                // E.g. a script that completed before and timed out once last cycle has
                // previousTimeouts 1, so this timeout makes 2 and reroutes it; a first timeout
                // after earlier successes does not.
                if (neverCompleted || previousTimeouts + 1 >= 2)
                {
                    newlyReroutedScripts.Add(script.ScriptId);
                    _logger.LogWarning(
                        "Script '{ScriptId}' on {Target} timed out after {Timeout}s and collected nothing{Never} — moving it to quiet-window collection for {Days} day(s). It will be run in the server's quiet window instead of on the cadence. Detail: {Detail}",
                        script.ScriptId, target.Name, EffectiveTimeoutSeconds(script),
                        neverCompleted ? " (it has never completed here)" : $" ({previousTimeouts + 1} run(s) in a row)",
                        ScriptRunStore.QuietWindowRetryWindow.TotalDays,
                        PayloadBuilder.FormatFailureDetails(timeoutsInThisRun));
                }
            }
            else if (!timedOutThisScript && !deferredThisScript && !forced
                && failuresInThisRun.Count == 0 && timeoutStreaks.ContainsKey(script.ScriptId))
            {
                // Only scripts with a stored timeout streak are listed as recovered.
                recoveredFromTimeoutScripts.Add(script.ScriptId);
            }

            // Objects that timed out individually while the rest of the scope succeeded.
            if (timeoutsInThisRun.Count > 0 && !timedOutThisScript)
            {
                // A scope with zero items records nothing, leaving any earlier uncollected entry
                // for the script as it was.
                var timedOutScope = scriptFailures.TimedOutScope();
                if (timedOutScope.ItemCount > 0)
                {
                    uncollectedUpdates[script.ScriptId] = new ScriptRunStore.UncollectedObjects(
                        timedOutScope.Databases, timedOutScope.Tables, timedOutScope.ItemCount);
                    _logger.LogWarning(
                        "Script '{ScriptId}' on {Target} collected most of its scope but {Count} object(s) ran out of time at {Timeout}s. Those objects have no data from this cycle. It is not rerouted to the quiet window because the rest of the scope succeeded — if the same objects keep timing out, give the script its own longer timeoutSeconds. Detail: {Detail}",
                        script.ScriptId, target.Name, timedOutScope.ItemCount, commandTimeoutSeconds,
                        PayloadBuilder.FormatFailureDetails(timeoutsInThisRun));
                }
            }
            else if (timeoutsInThisRun.Count == 0 && failuresInThisRun.Count == 0 && !deferredThisScript && !forced)
            {
                // A clean, non-deferred, non-forced run clears any uncollected objects remembered
                // for the script.
                recoveredUncollectedScripts.Add(script.ScriptId);
            }

            bool scriptFailed;
            lock (payloadLock)
            {
                // Failed counts only failures proper; denied, timed out and deferred are flagged
                // separately with precedence Failed, then denied, timed out, deferred, and
                // ErrorMessage follows the same order.
                scriptFailed = failuresInThisRun.Count > 0;
                payload.ScriptRuns.Add(new ScriptRunRecord
                {
                    ResourceGuid = serverRootGuid,
                    ScriptTypeId = script.ScriptTypeId,
                    ScriptId = script.ScriptId,
                    Failed = scriptFailed,
                    PermissionDenied = permissionDeniedThisScript && !scriptFailed,
                    TimedOut = timedOutThisScript && !scriptFailed && !permissionDeniedThisScript,
                    Deferred = deferredThisScript && !scriptFailed && !permissionDeniedThisScript && !timedOutThisScript,
                    StartedUtc = scriptStart,
                    CompletedUtc = DateTime.UtcNow,
                    RowCount = onceResult?.RowCount,
                    AttributeCount = attributesAdded,
                    EventCount = payload.Events.Count - eventOutStart,
                    ErrorMessage = scriptFailed
                        ? PayloadBuilder.FormatFailureDetails(failuresInThisRun)
                        : permissionDeniedThisScript
                            ? PayloadBuilder.FormatFailureDetails(permissionDeniedInThisRun)
                            : timeoutsInThisRun.Count > 0
                                ? PayloadBuilder.FormatFailureDetails(timeoutsInThisRun)
                                : deferredInThisRun.Count > 0
                                    ? PayloadBuilder.FormatFailureDetails(deferredInThisRun)
                                    : null,
                });
                // Coverage needs a failure log with no entries of any kind and no narrowing scope;
                // the IDs are de-duplicated case-insensitively.
                if (CanDeclareScriptCoverage(scriptFailures.Count, scopeForScript) && coveredResourceIds.Count > 0)
                {
                    payload.ScriptCoverages.Add(new ScriptCoverage
                    {
                        ScriptId = script.ScriptId,
                        ResourceExternalIds = coveredResourceIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    });
                }
                // Scoped runs raise no failure event and never enter the failing set, so only a
                // full run can change a script's failure state.
                if (scriptFailed && scopeForScript is null)
                {
                    PayloadBuilder.AddScriptFailureEvent(payload, script.ScriptId, serverId, failuresInThisRun);
                }
            }

            if (scriptFailed && scopeForScript is null)
            {
                newlyFailingScripts.Add(script.ScriptId);
            }
            else if (previouslyFailing.Contains(script.ScriptId) && scopeForScript is null && !deferredThisScript)
            {
                // Recovery is announced only for a previously failing script whose unscoped run
                // did not fail and was not deferred.
                PayloadBuilder.AddScriptRecoveryEvent(payload, script.ScriptId, serverId);
                recoveredScripts.Add(script.ScriptId);
            }
        }

        if (permissionMissingLines.Count > 0)
        {
            // The key 'privileges' tracks the gap in the failing set alongside script IDs, so its
            // recovery can be detected next cycle.
            PayloadBuilder.AddPermissionGapEvent(payload, serverId, permissionMissingLines, permissionMissingGrants);
            newlyFailingScripts.Add("privileges");
        }
        else if (previouslyFailing.Contains("privileges") && !forceRequested)
        {
            // A cleared gap is not announced on a dispatch that forces any script.
            PayloadBuilder.AddPermissionGapRecovery(payload, serverId);
            recoveredScripts.Add("privileges");
        }

        // Whether the target was addressed through an Availability Group listener.
        var listenerNames = new List<string>();
        string? reportedServerName = null;
        var serverNameKey = $"{resourceTypeName}.servername";
        // The first servername on the root is the one EmitServerRootIdentity wrote, which falls
        // back to the data source when the server reported no name.
        foreach (var attribute in payload.Attributes)
        {
            if (string.IsNullOrWhiteSpace(attribute.Value))
            {
                continue;
            }
            if (string.Equals(attribute.Key, "db.mssql.availability_group.listener.dns_name", StringComparison.OrdinalIgnoreCase))
            {
                listenerNames.Add(attribute.Value);
            }
            else if (reportedServerName is null
                && string.Equals(attribute.Key, serverNameKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(attribute.ResourceExternalId, serverId, StringComparison.OrdinalIgnoreCase))
            {
                reportedServerName = attribute.Value;
            }
        }
        if (listenerNames.Count > 0 && !forceRequested)
        {
            // Matched against the snapshot's data source when there is one, otherwise against the
            // target name.
            var matchedListener = AgListenerAddressing.MatchListener(
                serverVariant?.DataSource ?? target.Name, reportedServerName, listenerNames);
            if (matchedListener is not null)
            {
                PayloadBuilder.AddListenerAddressedEvent(payload, serverId, matchedListener, reportedServerName);
                // 'listener' joins the failing set like 'privileges'; it is cleared only when
                // listener attributes were seen and none matched.
                newlyFailingScripts.Add("listener");
            }
            else if (previouslyFailing.Contains("listener"))
            {
                PayloadBuilder.AddListenerAddressedRecovery(payload, serverId);
                recoveredScripts.Add("listener");
            }
        }

        // Persist the cycle's run state so a process restart resumes where it left off.
        if (scriptRunStore is not null
            && (lastRunUpdates.Count > 0
                || cadenceEvaluatedUpdates.Count > 0
                || newlyFailingScripts.Count > 0
                || newlyDeniedScripts.Count > 0
                || clearedDeniedScripts.Count > 0
                || timedOutScripts.Count > 0
                || recoveredFromTimeoutScripts.Count > 0
                || uncollectedUpdates.Count > 0
                || recoveredUncollectedScripts.Count > 0
                || nullColumnStreakUpdates.Count > 0
                || nullColumnClearedScripts.Count > 0))
        {
            // All store calls share one try, so a throw from one skips those after it; the warning
            // is the only trace and the payload is still returned.
            try
            {
                scriptRunStore.RecordRuns(target.Name, lastRunUpdates);
                scriptRunStore.RecordEvaluations(target.Name, cadenceEvaluatedUpdates);
                // Recoveries do not remove anything from the failing set in this call; the second
                // argument passed is empty.
                scriptRunStore.UpdateFailing(target.Name, newlyFailingScripts, Array.Empty<string>());
                scriptRunStore.UpdatePrivilegeDenied(target.Name, newlyDeniedScripts, clearedDeniedScripts, cycleStartUtc);
                scriptRunStore.UpdateTimeouts(target.Name, timedOutScripts, newlyReroutedScripts, recoveredFromTimeoutScripts, cycleStartUtc);
                scriptRunStore.UpdateUncollected(target.Name, uncollectedUpdates, recoveredUncollectedScripts);
                scriptRunStore.UpdateNullColumns(target.Name, nullColumnStreakUpdates, nullColumnClearedScripts);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist script run timestamps for {Target}", target.Name);
            }
        }

        if (recoveredScripts.Count > 0)
        {
            // Merged into any list the payload already holds for this target name.
            if (!payload.RecoveredScriptsByTarget.TryGetValue(target.Name, out var recoveredList))
            {
                payload.RecoveredScriptsByTarget[target.Name] = recoveredList = new List<string>();
            }
            recoveredList.AddRange(recoveredScripts);
        }

        // The target's own ad-hoc queries.
        var adHocFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var adHocRecovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ad-hoc queries run after all scripts, each on its own session against the server root,
        // with a 30s default command timeout and a 200 ms lock timeout.
        foreach (var query in target.Queries)
        {
            if (cancelled || ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            // The 'adhoc:' prefix keeps query entries apart from script IDs in the failing set.
            var queryKey = $"adhoc:{query.Name}";
            try
            {
                _logger.LogDebug("Running query '{Name}' against {Db}", query.Name, target.Name);
                await using var session = await MonitoredSqlSession.OpenAsync(dbType, target.ConnectionString, ct);
                await using var cmd = session.CreateCommand(query.Sql, query.TimeoutSeconds > 0 ? query.TimeoutSeconds : 30, 200);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                await PayloadBuilder.ProcessQueryResultsAsync(payload, reader, serverId, query, ct);
                if (previouslyFailing.Contains(queryKey))
                {
                    PayloadBuilder.AddScriptRecoveryEvent(payload, queryKey, serverId);
                    adHocRecovered.Add(queryKey);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            catch (Exception ex) when (DbErrorClassifier.Classify(ex) == CollectionFailureKind.Deferred)
            {
                // A deferred query is neither a failure nor a recovery, so its failing state
                // carries over unchanged.
                _logger.LogDebug(ex, "Query '{Name}' on {Db} was deferred — something else held the locks it needs. It will be retried on the next cycle.",
                    query.Name, target.Name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query '{Name}' failed against {Db}", query.Name, target.Name);
                PayloadBuilder.AddScriptFailureEvent(payload, queryKey, serverId, [ex.Message]);
                adHocFailed.Add(queryKey);
            }
        }

        // Ad-hoc failures are persisted separately from the script batch, even when the scripts
        // had nothing to save.
        if (scriptRunStore is not null && adHocFailed.Count > 0)
        {
            try
            {
                scriptRunStore.UpdateFailing(target.Name, adHocFailed, Array.Empty<string>());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist ad-hoc query failure flags for {Target}", target.Name);
            }
        }

        if (adHocRecovered.Count > 0)
        {
            if (!payload.RecoveredScriptsByTarget.TryGetValue(target.Name, out var adHocRecoveredList))
            {
                payload.RecoveredScriptsByTarget[target.Name] = adHocRecoveredList = new List<string>();
            }
            adHocRecoveredList.AddRange(adHocRecovered);
        }

        // Warns only when scripts were runnable, none resolved SQL, and no script has a recorded
        // run on this target.
        if (executedCount == 0 && runnableCount > 0 && lastRunByScript.Count == 0)
        {
            _logger.LogWarning(
                "No ConnectorScript has produced any data for {Name}: {Count} script(s) were due this cycle but none resolved SQL for its detected server type ({Variant}). Likely either the detected version is wrong or reference.ResourceConnectorScriptVariantType isn't seeded for it (the API setup wizard seeds it on startup).",
                target.Name, runnableCount, resolvedServerType);
        }
        else if (nullVariantCount > 0)
        {
            _logger.LogInformation(
                "Skipped {Skipped} of {Total} scripts not applicable to this server's variant ({Variant}); ran {Executed} against {Name}.",
                nullVariantCount, runnableCount, resolvedServerType, executedCount, target.Name);
        }

        // The count is of lines, not scripts: one script can contribute both a probe line and a
        // NULL-column line.
        payload.PermissionGapSummary = permissionMissingLines.Count > 0
            ? $"{permissionMissingLines.Count} script(s) skipped — collector login is missing: {string.Join(", ", permissionMissingGrants)}"
            : null;
        // Scripts denied this cycle join the blocked list; scripts reported only for all-NULL
        // columns are not added.
        permissionGapScriptIds.UnionWith(newlyDeniedScripts);
        payload.PermissionBlockedScriptIds = permissionGapScriptIds.Count > 0 ? permissionGapScriptIds.ToList() : null;

        var quietWindowScriptIds = quietWindowRoutedScriptIds
            .Union(newlyReroutedScripts, StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        payload.QuietWindowScriptIds = quietWindowScriptIds.Count > 0 ? quietWindowScriptIds : null;

        // Merge order: stored entries, minus scripts that ran clean, overwritten by this cycle's
        // partial timeouts. E.g. stored {A:3, B:1}, B clean, A now 2 and C 4 gives {A:2, C:4} and
        // 6 objects.
        var uncollected = new Dictionary<string, ScriptRunStore.UncollectedObjects>(uncollectedByScript, StringComparer.OrdinalIgnoreCase);
        foreach (var clearedId in recoveredUncollectedScripts)
        {
            uncollected.Remove(clearedId);
        }
        foreach (var (updatedId, objects) in uncollectedUpdates)
        {
            uncollected[updatedId] = objects;
        }
        if (uncollected.Count > 0)
        {
            var totalObjects = uncollected.Values.Sum(o => o.ItemCount);
            var uncollectedIds = uncollected.Keys.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
            payload.UncollectedObjectSummary =
                $"{totalObjects} object(s) not collected — timed out individually while the rest of the scope succeeded: "
                + string.Join(", ", uncollectedIds);
            payload.UncollectedObjectScriptIds = uncollectedIds;
        }
        else
        {
            payload.UncollectedObjectSummary = null;
            payload.UncollectedObjectScriptIds = null;
        }

        // Runs after all scripts so the machinename and host attributes they emitted on the server
        // root are available.
        ProjectHostResource(payload, serverId, dbType);

        // Each enumerated database declares the tables it holds, so tables no longer seen can age out.
        foreach (var (databaseName, (observedUtc, tableNames)) in enumeratedTablesByDb)
        {
            // Table names are turned back into full table IDs of the same shape the per-table path
            // builds.
            if (containerType is not null && tableResourceType is not null)
            {
                var dbExternalId = $"{serverId}/{containerType}/{databaseName}";
                payload.CollectedScopes.Add(new EnumeratedScope
                {
                    ParentExternalId = dbExternalId,
                    ChildResourceType = tableResourceType,
                    SeenChildExternalIds = tableNames.Select(n => $"{dbExternalId}/{tableResourceType}/{n}").ToList(),
                    ObservedUtc = observedUtc,
                });
            }
        }

        // A discovery scope is declared only when every leaf sits directly under the database.
        foreach (var ((databaseName, childType), (observedUtc, leafIds)) in enumeratedChildrenByDbAndType)
        {
            if (containerType is null)
            {
                continue;
            }
            var dbExternalId = $"{serverId}/{containerType}/{databaseName}";
            var directPrefix = dbExternalId + "/" + childType + "/";
            // Only leaves directly under the database count, and one nested leaf cancels the
            // declaration. E.g. with database ID S/C/Sales and type T, S/C/Sales/T/x is direct and
            // S/C/Sales/U/y/T/z is not.
            var directLeafIds = leafIds.Where(id => id.StartsWith(directPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            if (directLeafIds.Count != leafIds.Count)
            {
                _logger.LogDebug(
                    "Discovery script for '{ChildType}' in '{Db}' anchors {Nested} of {Total} row(s) below the database; declaring no scope for it rather than reaping against the wrong parent.",
                    childType, databaseName, leafIds.Count - directLeafIds.Count, leafIds.Count);
            }
            else
            {
                payload.CollectedScopes.Add(new EnumeratedScope
                {
                    ParentExternalId = dbExternalId,
                    ChildResourceType = childType,
                    SeenChildExternalIds = directLeafIds,
                    ObservedUtc = observedUtc,
                });
            }
        }

        // Set by cancellation in either the script loop or the ad-hoc loop.
        payload.Incomplete = cancelled;
        if (cancelled)
        {
            _logger.LogWarning(
                "Collection of {Name} was cut short, keeping the {Res} resource(s), {Attr} attribute(s) and {Met} metric(s) the finished scripts produced. Their watermarks are saved, so the next cycle resumes rather than starting over.",
                target.Name, payload.Resources.Count, payload.Attributes.Count, payload.Metrics.Count);
        }
        else
        {
            _logger.LogInformation("Collected {Res} resources, {Attr} attributes, {Met} metrics from {Name}",
                payload.Resources.Count, payload.Attributes.Count, payload.Metrics.Count, target.Name);
        }

        // A null snapshot leaves the previous cycle's entry for this target in place.
        var ownershipSnapshot = agOwnership.ToSnapshot(DateTime.UtcNow);
        if (ownershipSnapshot is not null)
        {
            _agOwnership[target.Name] = ownershipSnapshot;
        }
        return payload;

        // Adds the server's root resource with its name and version, and returns its ExternalId.
        string EmitServerRootIdentity(IReadOnlyDictionary<string, string> attrs, string? version, string dataSource)
        {
            // reportedName stays null when the attributes hold no server name.
            attrs.TryGetValue($"{resourceTypeName}.servername", out var reportedName);
            var (rootKey, displayName) = ResolveServerRootIdentity(dataSource, target.ResourceGuid, target.Name, reportedName);
            var rootExternalId = $"{dbType}://{rootKey}";
            payload.Resources.Add(new Resource
            {
                ExternalId = rootExternalId,
                Name = displayName,
                Type = resourceTypeName,
                Source = $"connector:{dbType}",
                ResourceGuid = target.ResourceGuid,
            });
            // Registered in addedResources so no script emits the root a second time.
            addedResources.Add(rootExternalId);
            // The servername attribute falls back to the data source when the server reported no
            // name.
            PayloadBuilder.AddAttribute(payload, rootExternalId, $"{resourceTypeName}.servername",
                string.IsNullOrWhiteSpace(reportedName) ? dataSource : reportedName, 0, null, null);
            PayloadBuilder.AddAttribute(payload, rootExternalId, $"{resourceTypeName}.version", version, 0, null, null);
            return rootExternalId;
        }

        // Ends an in-progress failure for a script that was failing on an earlier cycle.
        void MarkRecovered(string scriptId)
        {
            // Only scripts in the stored failing set produce a recovery event; any other ID is
            // ignored.
            if (!previouslyFailing.Contains(scriptId))
            {
                return;
            }
            PayloadBuilder.AddScriptRecoveryEvent(payload, scriptId, serverId);
            recoveredScripts.Add(scriptId);
        }

        void RecordEnumeratedTables(string databaseName, IReadOnlyList<(string TableName, int Rows)> tables)
        {
            var observedUtc = DateTime.UtcNow;
            lock (payloadLock)
            {
                // A later call for the same database replaces its list, and the per-table row
                // counts are dropped.
                enumeratedTablesByDb[databaseName] = (observedUtc, tables.Select(t => t.TableName).ToList());
            }
        }

        void RecordEnumeratedChildren(string databaseName, string childType, IReadOnlyCollection<string> leafIds)
        {
            var observedUtc = DateTime.UtcNow;
            lock (payloadLock)
            {
                var key = (databaseName, childType);
                // Calls for the same database and type append to one list, and the earliest
                // observation time is kept.
                if (enumeratedChildrenByDbAndType.TryGetValue(key, out var existing))
                {
                    existing.Item2.AddRange(leafIds);
                    if (observedUtc < existing.Item1)
                    {
                        enumeratedChildrenByDbAndType[key] = (observedUtc, existing.Item2);
                    }
                }
                else
                {
                    enumeratedChildrenByDbAndType[key] = (observedUtc, leafIds.ToList());
                }
            }
        }
    }

    /// <summary>
    /// The identity attributes a summary-only collection projects for a discovered SQL Server.
    /// </summary>
    private void EmitDiscoveredMssqlIdentity(
        CollectionPayload payload,
        string serverId,
        string resourceTypeName,
        string dbType,
        DatabaseTarget target,
        IReadOnlyDictionary<string, string> resolveAttrs)
    {
        // Each attribute is copied only when the resolved attributes hold a non-blank value under
        // resourceTypeName.suffix.
        Carry("product_version");
        Carry("engine_edition");
        Carry("edition");
        Carry("machinename");
        // auth_mode is written only when the target names one; tokens not in the mapping become
        // SqlLogin.
        if (!string.IsNullOrWhiteSpace(target.AuthMode))
        {
            PayloadBuilder.AddAttribute(payload, serverId, $"{resourceTypeName}.auth_mode",
                AuthModeDisplayName(target.AuthMode), 0, null, null);
        }
        // Falls back to the target name when the target has no host set.
        var host = !string.IsNullOrWhiteSpace(target.Host) ? target.Host : target.Name;
        if (!string.IsNullOrWhiteSpace(host))
        {
            PayloadBuilder.AddAttribute(payload, serverId, $"{resourceTypeName}.host", host, 0, null, null);
        }
        // A summary-only run gets its host resource here; a full run projects it after its scripts
        // instead.
        ProjectHostResource(payload, serverId, dbType);

        void Carry(string suffix)
        {
            if (resolveAttrs.TryGetValue($"{resourceTypeName}.{suffix}", out var value) && !string.IsNullOrWhiteSpace(value))
            {
                PayloadBuilder.AddAttribute(payload, serverId, $"{resourceTypeName}.{suffix}", value, 0, null, null);
            }
        }
    }

    /// <summary>
    /// Lower-cased with the invariant culture before matching, so any token not listed, including
    /// an empty one, becomes SqlLogin; the caller passes only non-blank tokens.
    /// </summary>
    internal static string AuthModeDisplayName(string authModeToken)
        => authModeToken.ToLowerInvariant() switch
        {
            "integrated" => "WindowsIntegrated",
            "aadmi" => "AzureAdManagedIdentity",
            "aadpw" => "AzureAdPassword",
            _ => "SqlLogin",
        };

    /// <summary>
    /// Projects the host a SQL Server runs on as its own resource, parents the server to it,
    /// and copies the host facts the server reported onto it.
    /// </summary>
    internal static void ProjectHostResource(CollectionPayload payload, string serverId, string dbType)
    {
        if (!string.Equals(dbType, "mssql", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Without a machinename attribute on the server root no host is projected and the server
        // keeps no host parent.
        var machineName = ReadServerAttribute("db.mssql.machinename");
        if (string.IsNullOrWhiteSpace(machineName))
        {
            return;
        }
        machineName = machineName.Trim();
        // Linux is chosen when the platform attribute contains 'Linux' in any case; a missing
        // attribute means Windows.
        var isLinux = ReadServerAttribute("host.host_platform")?.Contains("Linux", StringComparison.OrdinalIgnoreCase) ?? false;
        var hostType = isLinux ? "host.linux" : "host.windows";
        // The ID lowercases the machine name so casing variants map to one host, while Name keeps
        // the trimmed original.
        var hostExternalId = "host://" + machineName.ToLowerInvariant();
        // Ordinal match on the lowercased ID, so a host already added in this payload is reused
        // rather than duplicated.
        if (!payload.Resources.Any(r => string.Equals(r.ExternalId, hostExternalId, StringComparison.Ordinal)))
        {
            payload.Resources.Add(new Resource
            {
                ExternalId = hostExternalId,
                Name = machineName,
                Type = hostType,
                Source = $"connector:{dbType}",
            });
        }
        var server = payload.Resources.FirstOrDefault(r => string.Equals(r.ExternalId, serverId, StringComparison.Ordinal));
        if (server is not null)
        {
            // Reparents the server root, which was added without a parent.
            server.ParentExternalId = hostExternalId;
        }
        if (isLinux)
        {
            // The integers are attribute type IDs passed straight to PayloadBuilder; blank values
            // are dropped by AddHostAttribute.
            AddHostAttribute("host.linux.hostname", machineName, 20660);
            // Linux memory keeps the kilobyte value as reported.
            AddHostAttribute("host.linux.memory.total_kb", ReadServerAttribute("host.total_physical_memory_kb"), 13711);
            AddHostAttribute("host.linux.logical_cpus", ReadServerAttribute("host.cpu_count"), 20668);
            AddHostAttribute("host.linux.sockets", ReadServerAttribute("host.socket_count"), 20670);
            AddHostAttribute("host.linux.cores_per_socket", ReadServerAttribute("host.cores_per_socket"), 20669);
            AddHostAttribute("host.linux.arch", ReadServerAttribute("host.host_architecture"), 20662);
            return;
        }
        AddHostAttribute("host.windows.computer_name", machineName, 12476);
        // Windows memory is converted to bytes, so 16777216 kB becomes 17179869184; a non-numeric
        // value is skipped.
        if (long.TryParse(ReadServerAttribute("host.total_physical_memory_kb"), out var memoryKb))
        {
            AddHostAttribute("host.windows.total_physical_memory",
                (memoryKb * 1024L).ToString(System.Globalization.CultureInfo.InvariantCulture), 12482);
        }
        AddHostAttribute("host.windows.logical_processors", ReadServerAttribute("host.cpu_count"), 12480);
        AddHostAttribute("host.windows.os_architecture", ReadServerAttribute("host.host_architecture"), 12489);

        // The first attribute on the server root whose type name or key matches,
        // case-insensitively.
        string? ReadServerAttribute(string path)
            => payload.Attributes.FirstOrDefault(a =>
                string.Equals(a.ResourceExternalId, serverId, StringComparison.Ordinal)
                && (string.Equals(a.AttributeTypeName, path, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.Key, path, StringComparison.OrdinalIgnoreCase)))?.Value;

        void AddHostAttribute(string name, string? value, int attributeTypeId)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                PayloadBuilder.AddAttribute(payload, hostExternalId, name, value, attributeTypeId, name, null);
            }
        }
    }

    /// <summary>
    /// A script with no connector type name matches every engine; otherwise both names are
    /// normalised the same way before comparing.
    /// </summary>
    private static bool MatchesTargetConnectorFamily(ConnectorScript script, string normalizedDbType)
    {
        var connectorTypeName = script.ConnectorTypeName;
        if (string.IsNullOrWhiteSpace(connectorTypeName))
        {
            return true;
        }
        var scriptDbType = DatabaseConnectionFactory.Normalize(connectorTypeName);
        return string.Equals(scriptDbType, normalizedDbType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a script runs once per database container: the engine fans out per container and
    /// the last segment of the script's execution resource type is one of its container scopes.
    /// </summary>
    internal static bool IsPerDatabaseScript(ConnectorScript script, string normalizedDbType)
    {
        var engine = DatabaseEngine.For(normalizedDbType);
        var executionType = script.EffectiveExecutionResourceType;
        if (engine is null || string.IsNullOrEmpty(executionType))
        {
            return false;
        }
        // The last dot segment of the effective execution type, e.g. 'db.mssql.database' gives
        // 'database'; with no dot LastIndexOf returns -1 and the whole string is used.
        var lastSegment = executionType[(executionType.LastIndexOf('.') + 1)..];
        return engine.PerContainerScopeSegments.Contains(lastSegment, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Per-table execution applies only to SQL Server, and there it depends solely on the script's
    /// own flag.
    /// </summary>
    internal static bool IsPerTableScript(ConnectorScript script, string normalizedDbType)
    {
        if (normalizedDbType != "mssql")
        {
            return false;
        }
        return script.RequiresPerTableExecution;
    }

    /// <summary>
    /// Reads ExecutionResourceType, not the effective one, and requires SQL Server; e.g.
    /// 'db.mssql.database.table.index' ends in 'index'.
    /// </summary>
    internal static bool IsPerIndexScript(ConnectorScript script, string normalizedDbType)
    {
        if (normalizedDbType != "mssql")
        {
            return false;
        }
        var executionType = script.ExecutionResourceType;
        if (string.IsNullOrEmpty(executionType))
        {
            return false;
        }
        var segments = executionType.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length != 0 && segments[^1].Equals("index", StringComparison.OrdinalIgnoreCase);
    }
}

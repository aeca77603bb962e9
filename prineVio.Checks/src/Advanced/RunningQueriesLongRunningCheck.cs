using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.Json;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Maintenance;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Blocked requests on the instance, and — when the snapshot identified one —
/// the session doing the blocking and what it was running.
///
/// <para>The recommendation is deliberately "identify and decide", never
/// "KILL". A blocking session is often a legitimate long-running job, and
/// killing that is a worse outage than the one being reported. The finding
/// carries the SQL and the session shape so the person looking at it has what
/// they need to make the call themselves.</para>
///
/// <para>Severity is graded from the wait time and the blocked fan-out, then
/// adjusted for any maintenance window in effect.</para>
/// </summary>
public sealed class RunningQueriesLongRunningCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.running_queries_long_running";

    // A blocked request is a problem in its own right, but "waiting 200 ms
    // behind a checkpoint" is noise rather than a finding — and a busy
    // instance surfaces it on nearly every poll.
    private const double DefaultBlockedWaitMs = 10_000;

    private const double CriticalWaitMultiple = 4;
    private const double HighWaitMultiple = 2;
    private const long CriticalFanOut = 5;
    private const long HighFanOut = 2;

    private const double HighSeverity = 24;
    private const double MediumSeverity = 20;
    private const double InformationalSeverity = 16;

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        return Run(checkType, serverResource, targetResource, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Testable overload: <paramref name="nowUtc"/> drives maintenance-window
    /// selection, so results do not depend on when the tests happen to run.
    /// </summary>
    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource,
        DateTimeOffset nowUtc)
    {
        var results = new List<CheckResult>();

        // Absent means the job did not run. Zero is "ran, nothing blocked"
        // and must NOT produce a result.
        long maxBlockedFanOut = targetResource.GetMetricLong("db.mssql.running_queries.max_blocked_fan_out") ?? 0;
        // Nullable on purpose: null is told apart from zero by the guard below.
        long? maxBlockedWaitMs = targetResource.GetMetricLong("db.mssql.running_queries.max_blocked_wait_time_ms");

        // Guard the fan-out as well as the wait: a zero fan-out would
        // otherwise render as "0 sessions blocked".
        if (maxBlockedWaitMs is not > 0 || maxBlockedFanOut <= 0)
            return results;

        double threshold = checkType.Thresholds?.Warning ?? DefaultBlockedWaitMs;
        // Comparisons are in milliseconds; with the default 10,000 ms, a 9,999 ms wait is dropped.
        if (maxBlockedWaitMs < threshold)
            return results;

        var profile = WorkloadProfileResolver.Resolve(targetResource);

        // Critical defaults to a multiple of the warning threshold; a configured
        // critical figure is never allowed below the high mark.
        double highMs = threshold * HighWaitMultiple;
        // With a warning of 10,000 ms, high is 20,000 and critical defaults to 40,000; a
        // configured critical of 15,000 is raised to 20,000.
        double criticalMs = Math.Max(checkType.Thresholds?.Critical ?? threshold * CriticalWaitMultiple, highMs);

        // Either measure alone can raise the grade: a 5-session fan-out is High even at the
        // minimum wait.
        double baseSeverity = maxBlockedWaitMs >= criticalMs || maxBlockedFanOut >= CriticalFanOut
            ? HighSeverity
            : maxBlockedWaitMs >= highMs || maxBlockedFanOut >= HighFanOut
                ? MediumSeverity
                : InformationalSeverity;

        // The maintenance window may change the graded severity, so colour and the stored Severity
        // follow the adjusted value, not baseSeverity.
        var (severity, window) = MaintenanceWindowGrading.Adjust(targetResource, baseSeverity, nowUtc);

        var top = ParseTopBlocker(targetResource.GetAttribute("db.mssql.running_queries.top_sessions_json"));

        var waitSeconds = maxBlockedWaitMs.Value / 1000.0;
        // Snapshot figures describe one chain and win when present; the instance-wide metrics are
        // the fallback.
        long blockedSessions = top.BlockedSessionCount ?? maxBlockedFanOut;
        long worstWaitMs = top.BlockedMaxWaitMs ?? maxBlockedWaitMs.Value;
        double worstWaitSeconds = worstWaitMs / 1000.0;
        // Two plurals because the headline and the other-chain finding use the instance count,
        // while blocker wording uses the chain count.
        string sessionPlural = maxBlockedFanOut == 1 ? "session" : "sessions";
        string blockedPlural = blockedSessions == 1 ? "session" : "sessions";

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = (int)severity,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = severity >= HighSeverity
                ? Color.FromArgb(0xCF, 0x00, 0x0F)
                : Color.FromArgb(0xF0, 0x54, 0x1E),
        };

        if (top.SessionId is { } sessionId)
        {
            result.AddOutputText($"Session {top.SessionId} is blocking {blockedSessions} {blockedPlural}, held up to {worstWaitSeconds:N0} seconds.");
        }
        else
        {
            result.AddOutputText($"{maxBlockedFanOut} {sessionPlural} blocked, held up to {waitSeconds:N0} seconds.");
        }

        if (top.SessionId is { } id)
        {
            if (!string.IsNullOrEmpty(top.Command))
                result.AddFinding("Blocking command: " + top.Command);

            if (!string.IsNullOrEmpty(top.Database))
                result.AddFinding($"Database: [{top.Database}]");

            if (top.ElapsedMs is { } elapsed)
                result.AddFinding($"The blocker has been running for {elapsed / 1000.0:N0} s.");

            if (!string.IsNullOrEmpty(top.WaitType))
                result.AddFinding("The blocker is itself waiting on: " + top.WaitType);

            if (top.BlockingSessionId is > 0)
                result.AddFinding($"…and is itself blocked by session {top.BlockingSessionId} — follow the chain to the head.");

            if (!string.IsNullOrEmpty(top.SqlText))
                result.AddFinding("SQL: " + ErrorLogAnalysis.Truncate(top.SqlText, 500));

            // An instance can have more than one blocking chain. Saying so stops a
            // reader assuming the KILL in the script is the whole story.
            if (maxBlockedFanOut > blockedSessions || maxBlockedWaitMs > worstWaitMs)
                result.AddFinding(
                    $"Elsewhere on this instance {maxBlockedFanOut} {sessionPlural} are blocked, the longest for {waitSeconds:N0} seconds — " +
                    $"a separate chain, so clearing this one will not release it.");

            // The KILL is left commented so running the script only reads state.
            result.Script =
                $"-- Session {id} is blocking {blockedSessions} {blockedPlural}.\n" +
                $"SELECT * FROM sys.dm_exec_requests WHERE blocking_session_id = {id};\n" +
                $"SELECT * FROM sys.dm_exec_requests WHERE session_id = {id};\n" +
                $"-- Everything blocked on the instance, longest wait first -- there may be more than\n" +
                $"-- one chain, and this one is only the biggest. <> 0 rather than > 0 here on purpose:\n" +
                $"-- a negative blocker (-2..-5) is an orphaned distributed transaction or a latch\n" +
                $"-- rather than a session, which is worth seeing even though it cannot be killed.\n" +
                $"SELECT r.session_id, r.blocking_session_id, r.wait_time, r.wait_type, r.wait_resource,\n" +
                $"       DB_NAME(r.database_id) AS database_name, r.command\n" +
                $"FROM sys.dm_exec_requests r WHERE r.blocking_session_id <> 0 ORDER BY r.wait_time DESC;\n" +
                $"-- Only once you know what it is doing: KILL {id};\n";
        }
        else
        {
            result.AddFinding("The blocking session could not be identified from the snapshot — read sys.dm_exec_requests for detail.");
        }

        result.AddFinding(
            $"Reported once a session has been blocked for {threshold / 1000:N0} s " +
            $"({WorkloadProfileResolver.ToStoredValue(profile)} workload).");

        if (window is not null)
            result.AddFinding(MaintenanceWindowGrading.Explain(window));

        result.OutputTooltip = $"{maxBlockedFanOut} {sessionPlural} blocked, longest wait {waitSeconds:N0} s.";
        results.Add(result);
        return results;
    }

    /// <summary>
    /// Picks the snapshot row that represents the instance's blocking problem.
    ///
    /// <para>The row with the largest blocked fan-out wins, with the longest
    /// blocked wait as the tie-breaker. Rows that block nothing are ignored.</para>
    /// </summary>
    private static BlockerSnapshot ParseTopBlocker(string? json)
    {
        // Deconstructing an all-null record gives typed null locals reused by every fallback
        // return below.
        var (sessionId, command, database, waitType, elapsedMs, blockingSessionId, sqlText, blockedCount, blockedWaitMs) =
            new BlockerSnapshot(null, null, null, null, null, null, null, null, null);

        if (string.IsNullOrWhiteSpace(json))
            return new BlockerSnapshot(sessionId, command, database, waitType, elapsedMs, blockingSessionId, sqlText, blockedCount, blockedWaitMs);

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return new BlockerSnapshot(sessionId, command, database, waitType, elapsedMs, blockingSessionId, sqlText, blockedCount, blockedWaitMs);

            BlockerSnapshot? best = null;
            // Wait starts at -1 so a first row with a zero or missing wait still beats the initial
            // key.
            var bestKey = (Fan: 0L, Wait: -1L);

            foreach (var row in doc.RootElement.EnumerateArray())
            {
                var fan = GetLong(row, "blocked_session_count") ?? 0;
                if (fan <= 0)
                    continue;

                var wait = GetLong(row, "blocked_max_wait_ms") ?? 0;
                // Ties on fan-out keep the earlier row unless the wait is strictly longer.
                if (fan < bestKey.Fan || (fan == bestKey.Fan && wait <= bestKey.Wait))
                    continue;

                bestKey = (fan, wait);
                best = new BlockerSnapshot(
                    SessionId: GetInt(row, "session_id"),
                    Command: GetString(row, "command"),
                    Database: GetString(row, "database_name"),
                    WaitType: GetString(row, "wait_type"),
                    ElapsedMs: GetLong(row, "elapsed_time_ms"),
                    BlockingSessionId: GetInt(row, "blocking_session_id"),
                    SqlText: GetString(row, "sql_text"),
                    BlockedSessionCount: fan,
                    BlockedMaxWaitMs: wait);
            }

            // No row with a positive fan-out yields the all-null snapshot, so the caller uses the
            // generic wording.
            return best ?? new BlockerSnapshot(sessionId, command, database, waitType, elapsedMs, blockingSessionId, sqlText, blockedCount, blockedWaitMs);
        }
        catch (Exception)
        {
            // A malformed blob DEGRADES the finding rather than suppressing
            // it: the instance is still blocked regardless of what the JSON
            // says.
            return new BlockerSnapshot(sessionId, command, database, waitType, elapsedMs, blockingSessionId, sqlText, blockedCount, blockedWaitMs);
        }
    }

    private static string? GetString(JsonElement row, string name)
        => row.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static int? GetInt(JsonElement row, string name)
        => row.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var value)
            ? value
            : null;

    private static long? GetLong(JsonElement row, string name)
        => row.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var value)
            ? value
            : null;

    private record BlockerSnapshot(
        int? SessionId,
        string? Command,
        string? Database,
        string? WaitType,
        long? ElapsedMs,
        int? BlockingSessionId,
        string? SqlText,
        long? BlockedSessionCount,
        long? BlockedMaxWaitMs);
}

namespace prineVio.Collector.Core.Cache;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alvavan.Shared.Logging;
using Microsoft.Data.Sqlite;

/// <summary>
/// Remembers when each discovery script last ran against each target.
///
/// <para>
/// A script declares how often it runs (<c>cadenceMinutes</c> in its manifest); this store is
/// what lets the collector honour that across restarts. One row per (script, target) records
/// the last run time, the last evaluation, and whether the script was failing when it was last
/// seen, so the watch UI can mark a card from the last sweep and the next sweep can schedule.
/// Timeout suppression and the privilege safety rails are applied on top of that clock (RFC-0209 Part 2).
/// </para>
/// </summary>
public class ScriptRunStore
{
    /// <summary>The legacy migration runs at most once per process per database path.</summary>
    private static readonly ConcurrentDictionary<string, byte> _legacyMigrationsChecked = new(StringComparer.OrdinalIgnoreCase);

    // ── DDL ────────────────────────────────────────────────────────────────

    private const string CreateScriptRunsSql = """
        CREATE TABLE IF NOT EXISTS script_runs (
            script_id TEXT NOT NULL,
            target_name TEXT NOT NULL,
            last_run_utc TEXT NULL,
            last_evaluated_utc TEXT NULL,
            failing INTEGER NOT NULL DEFAULT 0,
            denied_at_utc TEXT NULL,
            timeout_streak INTEGER NOT NULL DEFAULT 0,
            quiet_window_at_utc TEXT NULL,
            uncollected_json TEXT NULL,
            null_column_streak INTEGER NOT NULL DEFAULT 0,
            null_columns_json TEXT NULL,
            PRIMARY KEY (script_id, target_name)
        );
        """;

    private const string ClearTimeoutStateSql =
        "UPDATE script_runs SET timeout_streak = 0, quiet_window_at_utc = NULL WHERE target_name = $target";

    private const string ClearEverySuppressionOnTargetSql =
        "UPDATE script_runs SET timeout_streak = 0, quiet_window_at_utc = NULL, denied_at_utc = NULL, null_column_streak = 0, null_columns_json = NULL WHERE target_name = $target AND script_id = $scriptId";

    private const string ClearEverySuppressionAllTargetsSql =
        "UPDATE script_runs SET timeout_streak = 0, quiet_window_at_utc = NULL, denied_at_utc = NULL, null_column_streak = 0, null_columns_json = NULL WHERE script_id = $scriptId";

    private readonly string _dbPath;
    private readonly Alvavan.Shared.Logging.IAfLogger _logger;

    public ScriptRunStore(string dbPath, Alvavan.Shared.Logging.IAfLogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dbPath);
        ArgumentNullException.ThrowIfNull(logger);
        _dbPath = dbPath;
        _logger = logger;
    }

    private SqliteConnection Open()
    {
        var conn = CollectorCacheDb.Open(_dbPath, _logger);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = CreateScriptRunsSql;
            cmd.ExecuteNonQuery();
        }

        // RFC-0209 shipped a narrower table. Bring an old one up to date
        // before anything touches the new columns, so opening the collector upgrades it
        // rather than erroring.
        if (_legacyMigrationsChecked.ContainsKey(_dbPath))
        {
            return conn;
        }

        UpgradeLegacySchema(conn);
        _legacyMigrationsChecked.TryAdd(_dbPath, default);
        return conn;
    }

    private static void UpgradeLegacySchema(SqliteConnection conn)
    {
        // A missing last_evaluated_utc column is what identifies the narrower legacy table. A
        // table that already has it takes the column-by-column path below, which is a no-op when
        // nothing is missing.
        if (CollectorCacheDb.TableExists(conn, "script_runs", null) && !CollectorCacheDb.ColumnExists(conn, "script_runs", "last_evaluated_utc"))
        {
            // The legacy table was never populated (a later change moved the write into the
            // execution engine, removing it), so it holds nothing worth keeping
            // but has the wrong primary key. Recreate rather than add the columns one by one.
            using (var drop = conn.CreateCommand())
            {
                drop.CommandText = "DROP TABLE script_runs";
                drop.ExecuteNonQuery();
            }

            using var create = conn.CreateCommand();
            create.CommandText = CreateScriptRunsSql;
            create.ExecuteNonQuery();
            return;
        }

        // The table is created again in case the drop path was not taken but the table does not
        // exist yet. Every later AddColumnIfMissing call then has a table to alter.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = CreateScriptRunsSql;
            cmd.ExecuteNonQuery();
        }

        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "failing", "INTEGER NOT NULL DEFAULT 0");
        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "denied_at_utc", "TEXT NULL");
        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "timeout_streak", "INTEGER NOT NULL DEFAULT 0");
        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "quiet_window_at_utc", "TEXT NULL");
        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "uncollected_json", "TEXT NULL");
        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "null_column_streak", "INTEGER NOT NULL DEFAULT 0");
        CollectorCacheDb.AddColumnIfMissing(conn, "script_runs", "null_columns_json", "TEXT NULL");
    }

    // ── Batched per-script writes ──────────────────────────────────────────

    /// <summary>
    /// Applies <paramref name="sql"/> once per script, in one transaction, with
    /// <c>$scriptId</c>, <c>$target</c> and (when given) <c>$now</c> bound. The statement
    /// carries the per-script write; this only supplies the loop and the parameters.
    /// </summary>

    private static void ApplyPerScript(
        SqliteConnection conn,
        SqliteTransaction txn,
        string sql,
        IEnumerable<string> scriptIds,
        string targetName,
        DateTime? nowUtc = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = txn;
        cmd.CommandText = sql;
        var scriptId = cmd.Parameters.Add("$scriptId", SqliteType.Text);
        cmd.Parameters.AddWithValue("$target", targetName);
        // $now is bound only when a time is given. Any statement that references $now without one
        // has no value for that parameter.
        if (nowUtc is { } now)
        {
            cmd.Parameters.AddWithValue("$now", now.ToString("O"));
        }

        // One prepared command is reused for every id, with only $scriptId changing. An empty list
        // runs nothing but still leaves the caller's transaction to commit.
        foreach (var id in scriptIds)
        {
            scriptId.Value = id;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The column name is spliced into the SQL text rather than bound, so it must be one of this
    /// table's fixed column names and never caller input. The statement uses $now, so
    /// ApplyPerScript must be given nowUtc for it.
    /// </summary>
    private static string StampSql(string column) => $"""
        INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc, failing, {column})
        VALUES ($scriptId, $target, NULL, NULL, 0, $now)
        ON CONFLICT(script_id, target_name) DO UPDATE SET {column} = $now
        """;

    // ── Cadence ────────────────────────────────────────────────────────────

    public IReadOnlyDictionary<string, DateTime> GetLastRuns(string targetName) =>
        GetTargetState(targetName, DateTime.UtcNow).LastRuns;

    /// <summary>
    /// When each catalogue script last evaluated on the target. Where a schedule bases its
    /// wait belongs in RFC-0208's operator layer, not in the pass.
    /// </summary>
    public IReadOnlyDictionary<string, DateTime> GetLastEvaluated(string targetName) =>
        GetTargetState(targetName, DateTime.UtcNow).LastEvaluated;

    /// <summary>
    /// The runner calls this as it walks the target, rather than when the pass finishes
    /// (RFC-0209 Part 1 §4). A long pass is then slower to make the first write, not
    /// late-with-everything.
    /// </summary>
    public virtual void RecordRuns(string targetName, IReadOnlyDictionary<string, DateTime> runsByScriptId) =>
        Stamp(targetName, runsByScriptId, alsoRun: true);

    /// <summary>
    /// A script that ran and collected nothing still evaluated, so it is not due next pass
    /// (RFC-0209 Part 1 §1).
    /// </summary>
    public virtual void RecordEvaluations(string targetName, IReadOnlyDictionary<string, DateTime> evaluatedByScriptId) =>
        Stamp(targetName, evaluatedByScriptId, alsoRun: false);

    /// <param name="alsoRun">
    /// Whether the insert creates a row that reads as "ran": <c>last_run_utc</c> is only
    /// bound here, and <c>$utc</c> is the same value in both columns (RFC-0209 Part 1 §1).
    /// </param>
    private void Stamp(string targetName, IReadOnlyDictionary<string, DateTime> byScriptId, bool alsoRun)
    {
        // An empty batch returns before opening a connection, so it also skips the schema check
        // and the legacy upgrade.
        if (byScriptId.Count == 0)
        {
            return;
        }

        using var conn = Open();
        using var txn = conn.BeginTransaction();

        using var cmd = conn.CreateCommand();
        cmd.Transaction = txn;
        // In the evaluation-only branch, an existing row keeps its last_run_utc, and a new row is
        // created with last_run_utc NULL. A script that evaluated without running therefore never
        // gains a run time.
        cmd.CommandText = alsoRun
            ? """
              INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc)
              VALUES ($scriptId, $target, $utc, $utc)
              ON CONFLICT(script_id, target_name) DO UPDATE SET
                  last_run_utc = excluded.last_run_utc,
                  last_evaluated_utc = excluded.last_evaluated_utc
              """
            : """
              INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc)
              VALUES ($scriptId, $target, NULL, $utc)
              ON CONFLICT(script_id, target_name) DO UPDATE SET
                  last_evaluated_utc = excluded.last_evaluated_utc
              """;

        var scriptId = cmd.Parameters.Add("$scriptId", SqliteType.Text);
        var target = cmd.Parameters.Add("$target", SqliteType.Text);
        var utc = cmd.Parameters.Add("$utc", SqliteType.Text);
        target.Value = targetName;

        foreach (var (id, when) in byScriptId)
        {
            scriptId.Value = id;
            // The round-trip "O" format keeps the full precision and the Kind marker, so a value
            // written here can be parsed back to the same instant.
            utc.Value = when.ToString("O");
            cmd.ExecuteNonQuery();
        }

        txn.Commit();
    }

    // ── Privilege safety rails (RFC-0209 Part 2 §3) ─────────────────────────

    /// <summary>
    /// How long a privilege denial keeps a script off this target (RFC-0209 Part 2 §3.4).
    /// A monitored user granted `VIEW SERVER STATE` then gets the metadata banks back within
    /// hours rather than after the next explicit evaluation.
    /// </summary>
    public static readonly TimeSpan DenialRetryWindow = TimeSpan.FromHours(6);

    /// <summary>
    /// The script ids that have timed out this often together, regardless of which database
    /// they were asked about, are moved into the quiet window (RFC-0209 Part 2 §3.3). A count
    /// of two means a single unlucky pass cannot end a script that would have evaluated the
    /// next time.
    /// </summary>
    public const int TimeoutsBeforeQuietWindow = 2;

    /// <summary>
    /// A quiet window ends on its own this long after the stamp, as checked in GetTargetState.
    /// UpdateTimeouts ends it earlier when a script evaluates cleanly.
    /// </summary>
    public static readonly TimeSpan QuietWindowRetryWindow = TimeSpan.FromDays(7);

    public sealed record TargetScriptState(
        IReadOnlyDictionary<string, DateTime> LastRuns,
        IReadOnlyDictionary<string, DateTime> LastEvaluated,
        IReadOnlySet<string> Failing,
        IReadOnlySet<string> Denied,
        IReadOnlySet<string> QuietWindow,
        IReadOnlyDictionary<string, int> TimeoutStreaks,
        IReadOnlyDictionary<string, ScriptRunStore.UncollectedObjects> Uncollected,
        IReadOnlyDictionary<string, int> NullColumnStreaks,
        IReadOnlyDictionary<string, IReadOnlyList<string>> NullColumnColumns)
    {
        /// <summary>
        /// This is one shared instance returned on every read failure, so callers must not cast its
        /// collections back to mutable types and change them.
        /// </summary>
        public static TargetScriptState None { get; } = new(
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, ScriptRunStore.UncollectedObjects>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase));
    }

    public IReadOnlySet<string> GetFailing(string targetName) =>
        GetTargetState(targetName, DateTime.UtcNow).Failing;

    public IReadOnlySet<string> GetPrivilegeDenied(string targetName, DateTime nowUtc) =>
        GetTargetState(targetName, nowUtc).Denied;

    public virtual void UpdatePrivilegeDenied(
        string targetName,
        IEnumerable<string> denied,
        IEnumerable<string> allowed,
        DateTime nowUtc)
    {
        using var conn = Open();
        using var txn = conn.BeginTransaction();

        // Counter columns cannot be set with a single blind write per script: the table has one
        // row per (script, target), and a denial has to bump `denied_at_utc` without resetting
        // the cadence bookkeeping on the same row.
        ApplyPerScript(conn, txn, StampSql("denied_at_utc"), denied, targetName, nowUtc);

        // Allowed is applied after denied, so a script listed in both ends with no denial stamp.
        ApplyPerScript(
            conn,
            txn,
            "UPDATE script_runs SET denied_at_utc = NULL WHERE target_name = $target AND script_id = $scriptId",
            allowed,
            targetName);

        txn.Commit();
    }

    public IReadOnlySet<string> GetQuietWindowScripts(string targetName, DateTime nowUtc) =>
        GetTargetState(targetName, nowUtc).QuietWindow;

    public IReadOnlyDictionary<string, int> GetTimeoutStreaks(string targetName) =>
        GetTargetState(targetName, DateTime.UtcNow).TimeoutStreaks;

    public IReadOnlyDictionary<string, int> GetNullColumnStreaks(string targetName) =>
        GetTargetState(targetName, DateTime.UtcNow).NullColumnStreaks;

    /// <summary>
    /// Reads every per-script state the store holds for one target in a single query, so a
    /// pass decides on one consistent snapshot (RFC-0209 Part 1 §3).
    /// </summary>
    public virtual TargetScriptState GetTargetState(string targetName, DateTime nowUtc)
    {
        var runs = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var evaluated = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var failing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var quietWindow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var streaks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var uncollected = new Dictionary<string, UncollectedObjects>(StringComparer.OrdinalIgnoreCase);
        var nullStreaks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var nullColumns = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // COALESCE lets a row written only by RecordRuns, or one from before
            // last_evaluated_utc existed, still report an evaluation time. A run always counts as
            // an evaluation, so the evaluated map is never older than the run map for the same
            // script.
            cmd.CommandText =
                """
                SELECT script_id, last_run_utc, COALESCE(last_evaluated_utc, last_run_utc),
                       failing, denied_at_utc, quiet_window_at_utc, timeout_streak, uncollected_json,
                       null_column_streak, null_columns_json
                FROM   script_runs
                WHERE  target_name = $target
                """;
            cmd.Parameters.AddWithValue("$target", targetName);

            var denialCutoff = nowUtc - DenialRetryWindow;
            var quietCutoff = nowUtc - QuietWindowRetryWindow;

            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                if (!reader.IsDBNull(1))
                {
                    runs[id] = CollectorCacheDb.ParseUtc(reader.GetString(1));
                }

                if (!reader.IsDBNull(2))
                {
                    evaluated[id] = CollectorCacheDb.ParseUtc(reader.GetString(2));
                }

                if (!reader.IsDBNull(3) && reader.GetInt32(3) == 1)
                {
                    failing.Add(id);
                }

                // The comparison is strict, so a denial stamped exactly DenialRetryWindow ago is
                // no longer reported. With six hours, a script denied at 02:00 is offered again
                // from 08:00 even if no "allowed" write ever clears the stamp.
                if (!reader.IsDBNull(4) && CollectorCacheDb.ParseUtc(reader.GetString(4)) > denialCutoff)
                {
                    denied.Add(id);
                }

                // The quiet window ends the same way: the stamp is kept, but after seven days it
                // stops counting, and the script is tried again without any write.
                if (!reader.IsDBNull(5) && CollectorCacheDb.ParseUtc(reader.GetString(5)) > quietCutoff)
                {
                    quietWindow.Add(id);
                }

                // Only positive streaks are returned, so a missing key means zero. Callers must
                // use a lookup with a default, not the indexer.
                if (!reader.IsDBNull(6) && reader.GetInt32(6) > 0)
                {
                    streaks[id] = reader.GetInt32(6);
                }

                if (!reader.IsDBNull(7) && TryReadUncollected(reader.GetString(7)) is { } u)
                {
                    uncollected[id] = u;
                }

                if (!reader.IsDBNull(8) && reader.GetInt32(8) > 0)
                {
                    nullStreaks[id] = reader.GetInt32(8);
                }

                // An empty or unreadable list is left out, just as a zero streak is, so
                // NullColumnColumns can lack a script that NullColumnStreaks has.
                if (!reader.IsDBNull(9) && TryReadNullColumns(reader.GetString(9)) is { Count: > 0 } cols)
                {
                    nullColumns[id] = cols;
                }
            }
        }
        catch (SqliteException ex)
        {
            _logger.LogWarning(ex, "Failed to read script cadence state for {Target}", targetName);
            // On a database error every map comes back empty, so each script reads as never run,
            // not failing, not denied and not quiet. A caller will then treat every script as due.
            // Because the error is swallowed here and only logged, a read failure never stops a
            // pass.
            return TargetScriptState.None;
        }

        return new TargetScriptState(runs, evaluated, failing, denied, quietWindow, streaks, uncollected, nullStreaks, nullColumns);
    }

    internal UncollectedObjects? TryReadUncollected(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            StoredUncollected? stored = JsonSerializer.Deserialize<StoredUncollected>(json);
            // A record with zero or fewer skipped items is treated as no record, even if it lists
            // names.
            if (stored is null || stored.ItemCount <= 0)
            {
                return null;
            }

            return new UncollectedObjects(
                stored.Databases ?? [],
                stored.Tables ?? [],
                stored.ItemCount);
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "Ignoring unreadable uncollected_json on a script_runs row.");
            return null;
        }
    }

    /// <summary>
    /// Records confirmed, catalogue-backed databases or tables a script skipped for privilege
    /// or another non-version reason. Generic privilege heuristics are never passed here unless
    /// a grant-catalogue check has already confirmed the object is relevant.
    /// </summary>
    public virtual void UpdateUncollected(
        string targetName,
        IReadOnlyDictionary<string, UncollectedObjects> uncollectedByScript,
        IEnumerable<string> cleared)
    {
        // The input is materialised once so that the emptiness check and the later loop walk the
        // same items, even when a lazy sequence is passed in.
        IReadOnlyCollection<string> clearedList = cleared as IReadOnlyCollection<string> ?? cleared.ToList();
        if (uncollectedByScript.Count == 0 && clearedList.Count == 0)
        {
            return;
        }

        using var conn = Open();
        using var txn = conn.BeginTransaction();

        foreach ((string scriptId, UncollectedObjects uncollected) in uncollectedByScript)
        {
            var json = JsonSerializer.Serialize(new StoredUncollected
            {
                Databases = uncollected.Databases.Take(50).ToList(),
                Tables = uncollected.Tables.Take(50).ToList(),
                ItemCount = uncollected.ItemCount,
            });

            using var cmd = conn.CreateCommand();
            cmd.Transaction = txn;
            cmd.CommandText =
                """
                INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc, failing, uncollected_json)
                VALUES ($scriptId, $target, NULL, NULL, 0, $json)
                ON CONFLICT(script_id, target_name) DO UPDATE SET uncollected_json = $json
                """;
            cmd.Parameters.AddWithValue("$scriptId", scriptId);
            cmd.Parameters.AddWithValue("$target", targetName);
            cmd.Parameters.AddWithValue("$json", json);
            cmd.ExecuteNonQuery();
        }

        // Clearing runs after the writes, so a script that is both reported and cleared ends with
        // no uncollected record.
        ApplyPerScript(
            conn,
            txn,
            $"UPDATE script_runs SET uncollected_json = NULL WHERE target_name = $target AND script_id = $scriptId",
            clearedList,
            targetName);

        txn.Commit();
    }

    internal IReadOnlyList<string> TryReadNullColumns(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "Ignoring unreadable null_columns_json on a script_runs row.");
            return [];
        }
    }

    /// <summary>
    /// Applies one pass's timeout observations: the scripts that timed out (their streak
    /// grows, creating the row if this is the script's first recorded state), the scripts
    /// whose streak tripped this pass (moved into the quiet window at <paramref name="nowUtc"/>),
    /// and the scripts that evaluated cleanly (whose streak and quiet window are removed).
    /// A streak broken by a clean evaluation is what keeps an intermittent timeout from
    /// accumulating across unrelated passes.
    /// </summary>
    public virtual void UpdateTimeouts(
        string targetName,
        IEnumerable<string> timedOut,
        IEnumerable<string> movedToQuietWindow,
        IEnumerable<string> cleared,
        DateTime nowUtc)
    {
        using var conn = Open();
        using var txn = conn.BeginTransaction();

        // A first timeout inserts a streak of 1, and each later one adds 1 in SQL. The count is
        // never read back and rewritten here, so two writers cannot lose an increment between
        // them.
        ApplyPerScript(
            conn,
            txn,
            $"""
            INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc, failing, timeout_streak)
            VALUES ($scriptId, $target, NULL, NULL, 0, 1)
            ON CONFLICT(script_id, target_name) DO UPDATE SET timeout_streak = timeout_streak + 1
            """,
            timedOut,
            targetName);

        // This is an UPDATE, not an upsert, so it only marks rows that already exist. Scripts that
        // timed out this pass got their row from the insert above, which is why the quiet-window
        // step has to come second.
        ApplyPerScript(
            conn,
            txn,
            $"UPDATE script_runs SET quiet_window_at_utc = $now WHERE target_name = $target AND script_id = $scriptId",
            movedToQuietWindow,
            targetName,
            nowUtc);

        // Clearing runs after the increment inside the same transaction. A script passed in both
        // timedOut and cleared therefore ends with a streak of zero and no quiet window.
        ApplyPerScript(
            conn,
            txn,
            $"UPDATE script_runs SET timeout_streak = 0, quiet_window_at_utc = NULL WHERE target_name = $target AND script_id = $scriptId",
            cleared,
            targetName);

        txn.Commit();
    }

    /// <summary>
    /// Applies one pass's all-NULL column observations (RFC-0209 Part 1 §3 source 4).
    /// <paramref name="observed"/> maps script id to the updated streak and the columns that
    /// came back NULL; <paramref name="cleared"/> lists script ids whose counters should be reset.
    /// </summary>
    public virtual void UpdateNullColumns(
        string targetName,
        IReadOnlyDictionary<string, (int StreakLength, IReadOnlyList<string> Columns)> observed,
        IEnumerable<string> cleared)
    {
        IReadOnlyCollection<string> clearedList = cleared as IReadOnlyCollection<string> ?? cleared.ToList();
        if (observed.Count == 0 && clearedList.Count == 0)
        {
            return;
        }

        using var conn = Open();
        using var txn = conn.BeginTransaction();

        foreach ((string scriptId, (int streakLength, IReadOnlyList<string> columns)) in observed)
        {
            // The streak is stored exactly as given, not incremented. The caller owns the count,
            // and it also owns the column list that replaces whatever was stored before.
            var json = JsonSerializer.Serialize(columns);

            using var cmd = conn.CreateCommand();
            cmd.Transaction = txn;
            cmd.CommandText =
                """
                INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc, failing, null_column_streak, null_columns_json)
                VALUES ($scriptId, $target, NULL, NULL, 0, $streak, $json)
                ON CONFLICT(script_id, target_name) DO UPDATE SET null_column_streak = $streak, null_columns_json = $json
                """;
            cmd.Parameters.AddWithValue("$scriptId", scriptId);
            cmd.Parameters.AddWithValue("$target", targetName);
            cmd.Parameters.AddWithValue("$streak", streakLength);
            cmd.Parameters.AddWithValue("$json", json);
            cmd.ExecuteNonQuery();
        }

        // Cleared runs last, so a script listed in both observed and cleared ends at zero with no
        // columns.
        ApplyPerScript(
            conn,
            txn,
            $"UPDATE script_runs SET null_column_streak = 0, null_columns_json = NULL WHERE target_name = $target AND script_id = $scriptId",
            clearedList,
            targetName);

        txn.Commit();
    }

    /// <summary>
    /// Clears every suppression on the pairs of one script — what the maintainer's command, and the
    /// collection that supersedes every bank the script wrote, both call (RFC-0218 Part 1). With no
    /// <paramref name="targetName"/>, on every target; otherwise on that target alone. Throws the
    /// database's exception rather than swallowing it — the command awaiting this must be able to
    /// report the failure, and without that the maintainer would be told a pair's banks were kept
    /// when no change was made.
    /// </summary>
    public virtual void ClearSuppressions(string targetName, string scriptId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scriptId);

        try
        {
            using SqliteConnection conn = Open();
            using SqliteCommand cmd = conn.CreateCommand();
            // A null or blank target means every target. The statement clears the timeout,
            // quiet-window, denial and null-column state, but leaves failing, uncollected_json and
            // the run times as they are.
            var everyTarget = string.IsNullOrWhiteSpace(targetName);
            cmd.CommandText = everyTarget ? ClearEverySuppressionAllTargetsSql : ClearEverySuppressionOnTargetSql;
            cmd.Parameters.AddWithValue("$scriptId", scriptId);
            if (!everyTarget)
            {
                cmd.Parameters.AddWithValue("$target", targetName);
            }

            cmd.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            _logger.LogWarning(ex, "Failed to clear script suppressions for {ScriptId} on {Target}", scriptId, targetName ?? "(all targets)");
            // The exception is rethrown after logging, unlike on the read path, so the caller sees
            // the failure.
            throw;
        }
    }

    /// <summary>
    /// Applies one pass's transition evaluation (RFC-0201): the scripts now failing on
    /// the target are marked failing (creating the row if this is the script's first
    /// recorded state), and the given scripts that ran this pass but are no longer failing
    /// are cleared. A script that neither ran (privilege denial, deferred mid-pass) nor
    /// failed keeps its stored status untouched, so an ignored transition stays ignored
    /// until the script runs again.
    /// </summary>
    public virtual void UpdateFailing(string targetName, IEnumerable<string> nowFailing, IEnumerable<string> recovered)
    {
        using SqliteConnection conn = Open();
        using SqliteTransaction txn = conn.BeginTransaction();

        // Only the failing flag is set on conflict, so cadence, denial and timeout columns on an
        // existing row are kept.
        ApplyPerScript(
            conn,
            txn,
            """
            INSERT INTO script_runs (script_id, target_name, last_run_utc, last_evaluated_utc, failing)
            VALUES ($scriptId, $target, NULL, NULL, 1)
            ON CONFLICT(script_id, target_name) DO UPDATE SET failing = 1
            """,
            nowFailing,
            targetName);

        // Recovery runs after the failing write, so a script listed in both ends as not failing.
        // It is a plain UPDATE: a script with no row stays absent, which reads the same as not
        // failing.
        ApplyPerScript(
            conn,
            txn,
            $"UPDATE script_runs SET failing = 0 WHERE target_name = $target AND script_id = $scriptId",
            recovered,
            targetName);

        txn.Commit();
    }

    /// <summary>
    /// The databases and tables a script could not collect from on a target, with the total
    /// number of skipped objects.
    /// </summary>
    public sealed record UncollectedObjects(
        IReadOnlyCollection<string> Databases,
        IReadOnlyCollection<string> Tables,
        int ItemCount)
    {
        /// <summary>
        /// UpdateUncollected truncates to this limit, using the same value 50.
        /// </summary>
        public const int MaxRememberedNames = 50;
    }

    private sealed class StoredUncollected
    {
        /// <summary>
        /// These one-letter property names are the stored JSON keys. Renaming them would make
        /// existing rows read as a zero count, and the TryReadUncollected check would then ignore
        /// those rows.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("d")]
        public List<string>? Databases { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("t")]
        public List<string>? Tables { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("n")]
        public int ItemCount { get; set; }
    }
}

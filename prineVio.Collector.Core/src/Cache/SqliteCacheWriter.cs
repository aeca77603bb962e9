/*
 * Opens the cache through CollectorCacheDb.Open, creates the five tables if they are absent, and
 * then does all its work on that one connection through parameterised commands built by Command
 * and run by Execute. Write, both MarkUploaded overloads and ApplyDeltas each wrap their
 * statements in a single transaction, so a failure before Commit leaves none of that call's
 * changes behind. Later calls find rows again by SQLite's implicit rowid, which the upload parts
 * and quarantined rows carry back. Times are stored as fixed-width invariant UTC text, so their
 * text order matches their time order.
 */
using System.Globalization;
using Alvavan.Shared.Logging;
using Microsoft.Data.Sqlite;
using prineVio.Collector.Core.Models;
using prineVio.Collector.Core.Sync;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Cache;

/// <summary>
/// The writing side of the collector's encrypted cache (read by <see cref="SqliteCacheReader"/>):
/// each collected payload goes into the resources, attributes, metrics, events and logs tables
/// with uploaded = 0, and rows are flagged uploaded once the cloud accepted them. Resources are
/// INSERT OR IGNORE (the first observation of an external id is kept); an attribute is one row per
/// resource and key, replaced by each new observation and pending again; metrics, events and logs
/// are appended.
/// </summary>
public sealed class SqliteCacheWriter : IDisposable
{
    /// <summary>
    /// Only resources and attributes carry UNIQUE constraints, and these are what INSERT OR IGNORE
    /// and ON CONFLICT act on. With COLLATE NOCASE, external ids that differ only in case count as
    /// the same resource. Metrics, events and logs have no key, so resending a payload adds
    /// duplicate rows. Every table defaults uploaded to 0, so a new row is pending until it is
    /// marked.
    /// </summary>
    private const string CreateTablesSql = """
        CREATE TABLE IF NOT EXISTS resources (
            external_id TEXT NOT NULL COLLATE NOCASE UNIQUE, name TEXT NOT NULL, type TEXT NOT NULL,
            parent_external_id TEXT NULL, source TEXT NULL, status TEXT NULL, location TEXT NULL,
            observed_at TEXT NULL, resource_guid TEXT NULL, identity_key TEXT NULL,
            parent_if_unclaimed INTEGER NOT NULL DEFAULT 0, uploaded INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS attributes (
            resource_external_id TEXT NOT NULL COLLATE NOCASE, key TEXT NOT NULL, value TEXT NOT NULL,
            value_type TEXT NOT NULL, attribute_type_id INTEGER NOT NULL DEFAULT 0, attribute_type_name TEXT NULL,
            observed_at TEXT NULL, cleared INTEGER NOT NULL DEFAULT 0, uploaded INTEGER NOT NULL DEFAULT 0,
            UNIQUE (resource_external_id, key));
        CREATE TABLE IF NOT EXISTS metrics (
            resource_external_id TEXT NOT NULL, name TEXT NOT NULL, value REAL NOT NULL, unit TEXT NULL,
            timestamp_utc TEXT NOT NULL, metric_type_id INTEGER NOT NULL DEFAULT 0, metric_type_name TEXT NULL,
            collected_at TEXT NOT NULL, uploaded INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS events (
            resource_external_id TEXT NULL, type TEXT NOT NULL, message TEXT NULL, severity TEXT NOT NULL,
            timestamp_utc TEXT NOT NULL, raw_data TEXT NULL, event_guid TEXT NULL, is_open INTEGER NOT NULL DEFAULT 1,
            title TEXT NULL, collected_at TEXT NOT NULL, uploaded INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS logs (
            resource_external_id TEXT NOT NULL, timestamp_utc TEXT NOT NULL, severity_number INTEGER NOT NULL DEFAULT 9,
            severity_text TEXT NULL, body TEXT NULL, source TEXT NULL, scope_name TEXT NULL, attributes_json TEXT NULL,
            collected_at TEXT NOT NULL, uploaded INTEGER NOT NULL DEFAULT 0);
        """;

    /// <summary>
    /// Owned by this writer and closed in Dispose.
    /// </summary>
    private readonly SqliteConnection _conn;

    /// <param name="dbPath">Path to the cache database file, opened through CollectorCacheDb.Open</param>
    public SqliteCacheWriter(string dbPath, IAfLogger<SqliteCacheWriter> logger)
    {
        _conn = CollectorCacheDb.Open(dbPath, logger);
        // IF NOT EXISTS lets an existing cache file be reopened without losing its rows.
        Execute(CreateTablesSql, null);
    }

    /// <summary>Writes every row of a collected payload as pending, in one transaction.</summary>
    public void Write(CollectionPayload payload)
    {
        // Formatted once, so every metric, event and log row of one payload gets the same
        // collected_at.
        var collected = Utc(payload.CollectedAtUtc);
        using var tx = _conn.BeginTransaction();
        foreach (var r in payload.Resources)
        {
            // A later payload with an external id that is already cached changes nothing, not even
            // name or status. An empty guid is stored as NULL, which lets MarkUploaded fill in the
            // guid the cloud assigns.
            Execute("INSERT OR IGNORE INTO resources (external_id, name, type, parent_external_id, source, status, location, " +
                    "observed_at, resource_guid, identity_key, parent_if_unclaimed) VALUES ($e, $n, $t, $p, $s, $st, $l, $o, $g, $i, $u)", tx,
                ("$e", r.ExternalId), ("$n", r.Name), ("$t", r.Type), ("$p", r.ParentExternalId), ("$s", r.Source),
                ("$st", r.Status), ("$l", r.Location), ("$o", Observed(r.ObservedUtc)),
                ("$g", r.ResourceGuid == Guid.Empty ? null : r.ResourceGuid.ToString()), ("$i", r.IdentityKey), ("$u", r.ParentIfUnclaimed ? 1 : 0));
        }
        foreach (var a in payload.Attributes)
        {
            // A second observation of the same resource and key overwrites the row and resets
            // uploaded to 0, so the new value is sent again.
            Execute("INSERT INTO attributes (resource_external_id, key, value, value_type, attribute_type_id, attribute_type_name, observed_at, cleared) " +
                    "VALUES ($r, $k, $v, $vt, $t, $tn, $o, $c) ON CONFLICT (resource_external_id, key) DO UPDATE SET value = excluded.value, " +
                    "value_type = excluded.value_type, attribute_type_id = excluded.attribute_type_id, attribute_type_name = excluded.attribute_type_name, " +
                    "observed_at = excluded.observed_at, cleared = excluded.cleared, uploaded = 0", tx,
                ("$r", a.ResourceExternalId), ("$k", a.Key), ("$v", a.Value), ("$vt", a.ValueType), ("$t", a.AttributeTypeId),
                ("$tn", a.AttributeTypeName), ("$o", Observed(a.ObservedUtc)), ("$c", a.Cleared ? 1 : 0));
        }
        foreach (var m in payload.Metrics)
        {
            // The sample time goes through Utc, while collected_at is the payload's time.
            Execute("INSERT INTO metrics (resource_external_id, name, value, unit, timestamp_utc, metric_type_id, metric_type_name, collected_at) " +
                    "VALUES ($r, $n, $v, $u, $ts, $t, $tn, $c)", tx,
                ("$r", m.ResourceExternalId), ("$n", m.Name), ("$v", m.Value), ("$u", m.Unit), ("$ts", Utc(m.TimestampUtc)),
                ("$t", m.MetricTypeId), ("$tn", m.MetricTypeName), ("$c", collected));
        }
        foreach (var e in payload.Events)
        {
            // An empty event guid is stored as NULL rather than as the all-zero text.
            Execute("INSERT INTO events (resource_external_id, type, message, severity, timestamp_utc, raw_data, event_guid, is_open, title, collected_at) " +
                    "VALUES ($r, $t, $m, $s, $ts, $raw, $g, $o, $ti, $c)", tx,
                ("$r", e.ResourceExternalId), ("$t", e.Type), ("$m", e.Message), ("$s", e.Severity), ("$ts", Utc(e.TimestampUtc)),
                ("$raw", e.RawData), ("$g", e.EventGuid == Guid.Empty ? null : e.EventGuid.ToString()), ("$o", e.IsOpen ? 1 : 0),
                ("$ti", e.Title), ("$c", collected));
        }
        foreach (var l in payload.Logs)
        {
            Execute("INSERT INTO logs (resource_external_id, timestamp_utc, severity_number, severity_text, body, source, scope_name, attributes_json, collected_at) " +
                    "VALUES ($r, $ts, $n, $st, $b, $s, $sc, $a, $c)", tx,
                ("$r", l.ResourceExternalId), ("$ts", Utc(l.TimestampUtc)), ("$n", l.SeverityNumber), ("$st", l.SeverityText),
                ("$b", l.Body), ("$s", l.Source), ("$sc", l.ScopeName), ("$a", l.AttributesJson), ("$c", collected));
        }
        // Disposing the transaction without this Commit rolls back every row of the payload.
        tx.Commit();
    }

    /// <summary>Flags the rows of an accepted part uploaded (its attributes only when
    /// <paramref name="attributes"/>), and keeps the resource guids the cloud assigned where the
    /// cache had none.</summary>
    public void MarkUploaded(UploadPart part, bool attributes, IEnumerable<IdAssignmentDto> assigned)
    {
        // When attributes is false, the part's attribute rows stay pending and are sent again
        // later.
        using var tx = _conn.BeginTransaction();
        Mark("resources", part.Resources.Select(x => x.RowId), tx);
        if (attributes) Mark("attributes", part.Attributes.Select(x => x.RowId), tx);
        Mark("metrics", part.Metrics.Select(x => x.RowId), tx);
        Mark("events", part.Events.Select(x => x.RowId), tx);
        Mark("logs", part.Logs.Select(x => x.RowId), tx);
        // The condition resource_guid IS NULL means a guid that is already cached is never
        // overwritten, and assignments with an empty guid are skipped.
        foreach (var id in assigned.Where(i => i.ResourceGuid != Guid.Empty))
        {
            Execute("UPDATE resources SET resource_guid = $g WHERE external_id = $e AND resource_guid IS NULL", tx,
                ("$g", id.ResourceGuid.ToString()), ("$e", id.ExternalId));
        }
        tx.Commit();
    }

    /// <summary>Flags rows that are never shipped (too large for any upload) so they no longer count as pending.</summary>
    public void MarkUploaded(IEnumerable<QuarantinedRow> rows)
    {
        using var tx = _conn.BeginTransaction();
        // Grouping by table supplies each table name once; the row ids themselves are still
        // updated one by one.
        foreach (var group in rows.GroupBy(r => r.Table))
            Mark(group.Key, group.Select(r => r.RowId), tx);
        tx.Commit();
    }

    /// <summary>Applies pulled attribute deltas to the cached attributes (matched by the resource's
    /// guid and the attribute type) as <see cref="SyncReconciler.Decide"/> rules: an adopted server
    /// value replaces the local one and is no longer pending.</summary>
    public ApplyDeltasResult ApplyDeltas(IEnumerable<ApiAttributeDto> deltas)
    {
        int touched = 0, skipped = 0, conflicts = 0;
        using var tx = _conn.BeginTransaction();
        foreach (var delta in deltas)
        {
            // rowId stays 0 and local keeps its default when no cached row matches the delta.
            long rowId = 0;
            var local = default(SyncReconciler.LocalRow);
            // The join matches on resource_guid, so a resource the cloud has not yet assigned a
            // guid to never matches. Untyped rows (attribute_type_id 0) are left out, and LIMIT 1
            // takes a single row if several match.
            using (var cmd = Command("SELECT a.rowid, a.value, a.value_type, a.uploaded, a.observed_at FROM attributes a " +
                       "JOIN resources r ON r.external_id = a.resource_external_id WHERE r.resource_guid = $g AND a.attribute_type_id = $t " +
                       "AND a.attribute_type_id <> 0 LIMIT 1", tx, ("$g", delta.ResourceGuid.ToString()), ("$t", delta.AttributeTypeId)))
            using (var r = cmd.ExecuteReader())
            {
                if (r.Read())
                {
                    rowId = r.GetInt64(0);
                    // The fourth argument is true while the row is still pending (uploaded = 0).
                    // An observed_at of NULL is passed as default.
                    local = new SyncReconciler.LocalRow(true, r.GetString(1), r.GetString(2), r.GetInt64(3) == 0,
                        r.IsDBNull(4) ? default : CollectorCacheDb.ParseUtc(r.GetString(4)));
                }
            }
            var serverValue = SyncReconciler.ServerValue(delta);
            switch (SyncReconciler.Decide(local, serverValue, SyncReconciler.InferVtype(delta), SyncReconciler.ServerObserved(delta)))
            {
                case SyncReconciler.Decision.AdoptServer:
                    // Setting uploaded = 1 marks the adopted server value as already in the cloud,
                    // so it is not uploaded back.
                    Execute("UPDATE attributes SET value = $v, observed_at = $o, uploaded = 1 WHERE rowid = $id", tx,
                        ("$v", serverValue), ("$o", Utc(SyncReconciler.ServerObserved(delta))), ("$id", rowId));
                    touched++;
                    break;
                // A kept local value is counted as a conflict, and every other decision is counted
                // as skipped.
                case SyncReconciler.Decision.KeepLocal:
                    conflicts++;
                    break;
                default:
                    skipped++;
                    break;
            }
        }
        tx.Commit();
        return new ApplyDeltasResult(touched, skipped, conflicts);
    }

    /// <summary>
    /// Runs one UPDATE per row id; an id with no matching row updates nothing.
    /// </summary>
    private void Mark(string table, IEnumerable<long> rowIds, SqliteTransaction tx)
    {
        // Table names come only from this class and from QuarantinedRow.Table, which the splitter fills.
        foreach (var id in rowIds)
            Execute($"UPDATE {table} SET uploaded = 1 WHERE rowid = $id", tx, ("$id", id));
    }

    /// <summary>An observation with no time is kept as NULL (the reader reads it as the time of reading).</summary>
    private static string? Observed(DateTime value) => value == default ? null : Utc(value);

    /// <summary>
    /// Only a Local time is converted. Utc and Unspecified values are written unchanged, so an
    /// Unspecified time is taken to be UTC already. The seven fractional digits match DateTime's
    /// tick precision, and the output is always 27 characters long.
    /// </summary>
    private static string Utc(DateTime value)
        => (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null value becomes DBNull.Value, which is how ADO.NET writes SQL NULL. The caller owns the
    /// returned command and must dispose it.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? tx, params (string Name, object? Value)[] parameters)
    {
        var cmd = _conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// A nonquery runner used for inserts, updates and the schema script.
    /// </summary>
    private void Execute(string sql, SqliteTransaction? tx, params (string Name, object? Value)[] parameters)
    {
        using var cmd = Command(sql, tx, parameters);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes the connection, after which any further call on this writer fails.
    /// </summary>
    public void Dispose() => _conn.Dispose();
}

/*
 * Reads the collector's local SQLite cache and turns its rows into payload models for upload or
 * inspection. The readers work in two modes, chosen by a nullable row cap. With a cap, each table
 * yields only rows with uploaded = 0, oldest first and limited in number. Without one, each table
 * yields every row for a snapshot. ReadPendingBatchTagged reads every table this way, then adds
 * the resources that the batch's rows point to and their full parent chains. It also attaches the
 * cache's known resource guids. One connection, opened in the constructor and released by Dispose,
 * serves every query, and the small column helpers at the bottom convert nulls and timestamps the
 * same way for all readers.
 */
using System.Linq;
using Alvavan.Shared.Logging;
using Microsoft.Data.Sqlite;
using prineVio.Collector.Core.Models;

namespace prineVio.Collector.Core.Cache;

public class SqliteCacheReader : IDisposable
{
    // Tables counted by CountPending, each with the column holding its observed/collected timestamp.
    private static readonly (string table, string observedCol)[] PendingTables =
    [
        ("resources", "observed_at"),
        ("attributes", "observed_at"),
        ("metrics", "collected_at"),
        ("events", "collected_at"),
        ("logs", "collected_at"),
    ];

    /// <summary>
    /// The one connection behind every query in this class; each method creates and disposes its
    /// own command and reader on it.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly IAfLogger<SqliteCacheReader> _logger;

    /// <param name="dbPath">Path to the cache database file, opened through CollectorCacheDb.Open</param>
    public SqliteCacheReader(string dbPath, IAfLogger<SqliteCacheReader> logger)
    {
        _logger = logger;
        // The reader owns the connection returned here and releases it in Dispose.
        _conn = CollectorCacheDb.Open(dbPath, logger);
    }

    // Reads the pending rows (uploaded = 0) of resources, attributes, metrics and events as one payload,
    // without a per-type cap.
    public CollectionPayload ReadPending(string? agentInstanceId = null)
    {
        // Passing int.MaxValue rather than null keeps the drain clause, so only uploaded = 0 rows
        // in rowid order are read; null would select every row as a snapshot does.
        var tagged = ReadPendingBatchTagged(int.MaxValue);
        var p = new CollectionPayload
        {
            AgentInstanceId = agentInstanceId,
            Source = "sqlite-cache",
            KnownResourceGuids = tagged.KnownResourceGuids
        };
        // The rowid tags and the raw timestamp maps of the tagged batch are dropped here; the
        // payload carries only the mapped rows.
        p.Resources.AddRange(tagged.Resources.Select(x => x.Row));
        p.Attributes.AddRange(tagged.Attributes.Select(x => x.Row));
        p.Metrics.AddRange(tagged.Metrics.Select(x => x.Row));
        p.Events.AddRange(tagged.Events.Select(x => x.Row));
        return p;
    }

    /// <summary>Batch-cap reader: pending rows, capped per row type by <paramref name="maxRowsPerType"/>
    /// (0 or less = unlimited), each tagged with its source SQLite rowid. Rows are ordered by rowid so a capped
    /// batch drains in first-in-first-uploaded order. Owners referenced by the batch's attributes, metrics,
    /// events and logs, and the ancestor chains of all resources, are completed from resources without
    /// counting against the cap.</summary>
    public TaggedPendingBatch ReadPendingBatchTagged(int maxRowsPerType)
    {
        // DrainClause drops the filter only for null, so zero or a negative cap is turned into
        // int.MaxValue; a cap of -1 therefore still reads pending rows only, just without a
        // practical limit.
        if (maxRowsPerType <= 0) maxRowsPerType = int.MaxValue;
        var batch = new TaggedPendingBatch();
        // Resources go into a local list instead of batch.Resources, so that owners and ancestors
        // can be appended before the list is published. The raw observed_at strings are recorded
        // by rowid into the batch's map as a side effect.
        var resourceRows = ReadResources(maxRowsPerType, batch.ResourceObservedRaw);
        batch.Attributes.AddRange(ReadAttributes(maxRowsPerType, batch.AttributeObservedRaw));
        batch.Metrics.AddRange(ReadMetrics(maxRowsPerType));
        // Event timestamps are captured raw by rowid, alongside the parsed value.
        batch.Events.AddRange(ReadEvents(maxRowsPerType, batch.EventTimestampRaw));
        batch.Logs.AddRange(ReadLogs(maxRowsPerType));
        // A pending metric/event/log whose owner was outside the capped resource slice still carries its
        // owner key; load that owner as well.
        AddMissingOwners(resourceRows, batch, batch.ResourceObservedRaw);
        // Upload the complete ancestor chain, independent of the per-type drain cap.
        AddMissingAncestors(resourceRows, batch.ResourceObservedRaw);
        // This runs after both completion steps. Owners are added before ancestors, so the parents
        // of added owners are also walked.
        batch.Resources.AddRange(resourceRows);
        // Covers every resource row with a guid, pending or already uploaded, not only the rows in
        // this batch.
        batch.KnownResourceGuids = ReadKnownResourceGuids();
        _logger.LogDebug("Read batch: {R}/{A}/{M}/{E}/{L} resources/attrs/metrics/events/logs (cap {Cap}/type)",
            batch.Resources.Count, batch.Attributes.Count, batch.Metrics.Count, batch.Events.Count, batch.Logs.Count, maxRowsPerType);
        return batch;
    }

    // Read-only snapshot of the current cache content (every row, pending and uploaded). Resources, attributes
    // and events are always included; metrics and logs only when requested.
    public CollectionPayload ReadSnapshot(bool includeMetrics = false, bool includeLogs = false, string? agentInstanceId = null)
    {
        var p = new CollectionPayload { AgentInstanceId = agentInstanceId, Source = "sqlite-cache" };
        p.Resources.AddRange(ReadResources(null).Select(x => x.Row));
        p.Attributes.AddRange(ReadAttributes(null).Select(x => x.Row));
        p.Events.AddRange(ReadEvents(null).Select(x => x.Row));
        if (includeMetrics) p.Metrics.AddRange(ReadMetrics(null).Select(x => x.Row));
        if (includeLogs) p.Logs.AddRange(ReadLogs(null).Select(x => x.Row));
        _logger.LogDebug("Read cache snapshot: {R}/{A}/{E}/{M}/{L} resources/attrs/events/metrics/logs",
            p.Resources.Count, p.Attributes.Count, p.Events.Count, p.Metrics.Count, p.Logs.Count);
        return p;
    }

    // Pending rows across all tables + the earliest observed/collected timestamp among them.
    public (int count, DateTime? oldestPendingObservedAt) CountPending()
    {
        // The count is summed across the five tables in PendingTables, and oldest is the earliest
        // timestamp found in any of them.
        var count = 0;
        DateTime? oldest = null;
        foreach (var (table, observedCol) in PendingTables)
        {
            using var cmd = _conn.CreateCommand();
            // Table and column names come only from the static PendingTables list. REPLACE turns a
            // space separator into 'T', so timestamps written in either form compare the same way
            // as text under MIN.
            cmd.CommandText = $"SELECT COUNT(*), MIN(REPLACE({observedCol}, ' ', 'T')) FROM {table} WHERE uploaded = 0";
            using var r = cmd.ExecuteReader();
            // An aggregate query returns one row even for an empty table; this check only guards
            // against a reader with no row.
            if (!r.Read())
                continue;
            // The running total is clamped instead of wrapping: 2,147,483,000 plus 1,000 gives
            // int.MaxValue.
            count = (int)Math.Min(count + r.GetInt64(0), int.MaxValue);
            // MIN is NULL when the table has no pending rows or only null timestamps, so the table
            // adds to the count but not to oldest.
            if (r.IsDBNull(1))
                continue;
            try
            {
                var obs = CollectorCacheDb.ParseUtc(r.GetString(1));
                // Keeps the earliest parsed value across all tables seen so far.
                if (oldest == null || obs < oldest)
                    oldest = obs;
            }
            catch (FormatException)
            {
                // malformed timestamp string — not actionable here; count is the meaningful signal
            }
        }
        return (count, oldest);
    }

    /// <summary>
    /// Keys compare case-insensitively, so external ids that differ only by case share one entry,
    /// and the last row read wins. Rows whose guid text does not parse are skipped.
    /// </summary>
    private Dictionary<string, Guid> ReadKnownResourceGuids()
    {
        var known = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT external_id, resource_guid FROM resources WHERE resource_guid IS NOT NULL";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (Guid.TryParse(Str(r, "resource_guid"), out var guid))
                known[Str(r, "external_id")] = guid;
        }
        return known;
    }

    /// <summary>Returns the resource guids already recorded for the given external ids.</summary>
    public Dictionary<string, Guid> ReadResourceGuids(IReadOnlyCollection<string> externalIds)
    {
        // A null or empty input returns an empty map without querying.
        var known = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        if (externalIds == null || externalIds.Count == 0)
            return known;
        var ids = externalIds.ToList();
        const int chunk = 400; // IN-list batching stays under SQLite's bind-parameter limit
        for (var offset = 0; offset < ids.Count; offset += chunk)
        {
            // 1,000 ids give three queries of 400, 400 and 200 parameters. Each chunk uses a fresh
            // command, so the names $id0 to $id399 can be reused.
            var batch = Math.Min(chunk, ids.Count - offset);
            using var cmd = _conn.CreateCommand();
            var sql = new System.Text.StringBuilder("SELECT external_id, resource_guid FROM resources WHERE resource_guid IS NOT NULL AND external_id IN (");
            for (var i = 0; i < batch; i++)
            {
                if (i > 0) sql.Append(',');
                var p = "$id" + i;
                sql.Append(p);
                cmd.Parameters.AddWithValue(p, ids[offset + i]);
            }
            sql.Append(')');
            cmd.CommandText = sql.ToString();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Ids with no row, a null guid or an unparsable guid are simply absent from the
                // result.
                if (Guid.TryParse(Str(r, "resource_guid"), out var guid))
                    known[Str(r, "external_id")] = guid;
            }
        }
        return known;
    }

    /// <summary>
    /// With max null, every row is returned in whatever order SQLite yields. With a value, the
    /// oldest pending rows are returned in rowid order.
    /// </summary>
    private List<(long RowId, Resource Row)> ReadResources(int? max, Dictionary<long, string>? observedRaw = null)
    {
        var list = new List<(long, Resource)>();
        using var cmd = _conn.CreateCommand();
        // rowid is aliased by name so that the RowId helper can find it by ordinal lookup.
        cmd.CommandText =
            "SELECT rowid AS rowid, external_id, name, type, parent_external_id, source, status, location, observed_at, " +
            "resource_guid, identity_key, parent_if_unclaimed FROM resources" + DrainClause(max);
        BindMax(cmd, max);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var rowId = RowId(r);
            // The raw observed_at is captured before mapping, because MapResource replaces a null
            // value with the current time.
            CaptureObserved(r, rowId, observedRaw);
            list.Add((rowId, MapResource(r)));
        }
        return list;
    }

    /// <summary>
    /// A null observed_at becomes DateTime.UtcNow and a null resource_guid becomes Guid.Empty.
    /// external_id, name and type are read without a null check.
    /// </summary>
    private static Resource MapResource(SqliteDataReader r) => new()
    {
        ExternalId = Str(r, "external_id"),
        Name = Str(r, "name"),
        Type = Str(r, "type"),
        ParentExternalId = StrOrNull(r, "parent_external_id"),
        Source = StrOrEmpty(r, "source"),
        Status = StrOrNull(r, "status"),
        Location = StrOrNull(r, "location"),
        ObservedUtc = UtcOrNow(r, "observed_at"),
        ResourceGuid = GuidOrEmpty(r, "resource_guid"),
        IdentityKey = StrOrNull(r, "identity_key"),
        ParentIfUnclaimed = BoolOrFalse(r, "parent_if_unclaimed")
    };

    /// <summary>Appends resource rows (not per-type-capped) for owner keys referenced by the batch's
    /// attributes/metrics/events/logs that would otherwise be left dangling outside the cap.</summary>
    private void AddMissingOwners(
        List<(long RowId, Resource Row)> rows,
        TaggedPendingBatch batch,
        Dictionary<long, string>? observedRaw)
    {
        // Seeded with the resources already in the capped slice. Matching is case-insensitive,
        // like the guid lookups.
        var present = new HashSet<string>(rows.Select(r => r.Row.ExternalId), StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        void Needs(string? externalId)
        {
            // HashSet.Add both tests and records the id, so an owner referenced by many rows is
            // queued only once.
            if (!string.IsNullOrEmpty(externalId) && present.Add(externalId))
                missing.Add(externalId);
        }
        foreach (var (_, a) in batch.Attributes) Needs(a.ResourceExternalId);
        foreach (var (_, m) in batch.Metrics) Needs(m.ResourceExternalId);
        foreach (var (_, e) in batch.Events) Needs(e.ResourceExternalId);
        foreach (var (_, l) in batch.Logs) Needs(l.ResourceExternalId);
        // Owner ids with no resource row return nothing and are left out silently. The lookup does
        // not filter on uploaded, so already uploaded owners can be added.
        if (missing.Count > 0)
            rows.AddRange(ReadResourcesByExternalIds(missing, observedRaw));
    }

    private void AddMissingAncestors(
        List<(long RowId, Resource Row)> rows,
        Dictionary<long, string>? observedRaw)
    {
        // With no resources there are no parents to walk.
        if (rows.Count == 0)
            return;
        var present = new HashSet<string>(rows.Select(r => r.Row.ExternalId), StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        foreach (var row in rows)
        {
            var parent = row.Row.ParentExternalId;
            if (!string.IsNullOrEmpty(parent) && present.Add(parent))
                missing.Add(parent);
        }
        // Walks upward one generation per round. For C whose parent is B, and B whose parent is A,
        // round one fetches B and round two fetches A. Because present keeps every id ever queued,
        // a cycle or a missing parent row ends the loop.
        while (missing.Count > 0)
        {
            var fetched = ReadResourcesByExternalIds(missing, observedRaw);
            missing = [];
            foreach (var row in fetched)
            {
                // Fetched ancestors are appended to the caller's list, so they reach
                // batch.Resources without counting against the cap.
                rows.Add(row);
                var parent = row.Row.ParentExternalId;
                if (!string.IsNullOrEmpty(parent) && present.Add(parent))
                    missing.Add(parent);
            }
        }
    }

    /// <summary>Selects every resource row whose external_id is in the given list (used by <see cref="AddMissingOwners"/>
    /// and <see cref="AddMissingAncestors"/> outside the per-type cap). Captures the raw observed_at
    /// per rowid into <paramref name="observedRaw"/>, matching <see cref="ReadResources"/>.</summary>
    private List<(long RowId, Resource Row)> ReadResourcesByExternalIds(List<string> externalIds, Dictionary<long, string>? observedRaw)
    {
        var list = new List<(long, Resource)>();
        if (externalIds.Count == 0)
            return list;
        // Uses the same chunking as ReadResourceGuids so each IN list stays within the parameter
        // limit.
        const int chunk = 400;
        for (var offset = 0; offset < externalIds.Count; offset += chunk)
        {
            var batch = Math.Min(chunk, externalIds.Count - offset);
            using var cmd = _conn.CreateCommand();
            // Unlike ReadResources, there is no uploaded filter, ordering or limit here, so any
            // matching row is returned.
            var sql = new System.Text.StringBuilder(
                "SELECT rowid AS rowid, external_id, name, type, parent_external_id, source, status, location, observed_at, " +
                "resource_guid, identity_key, parent_if_unclaimed FROM resources WHERE external_id IN (");
            for (var i = 0; i < batch; i++)
            {
                if (i > 0) sql.Append(',');
                var p = "$id" + i;
                sql.Append(p);
                cmd.Parameters.AddWithValue(p, externalIds[offset + i]);
            }
            sql.Append(')');
            cmd.CommandText = sql.ToString();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var rowId = RowId(r);
                CaptureObserved(r, rowId, observedRaw);
                list.Add((rowId, MapResource(r)));
            }
        }
        return list;
    }

    /// <summary>
    /// The null handling of max and the capture of raw observed_at work exactly as in
    /// ReadResources.
    /// </summary>
    private List<(long RowId, ResourceAttribute Row)> ReadAttributes(int? max, Dictionary<long, string>? observedRaw = null)
    {
        var list = new List<(long, ResourceAttribute)>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            "SELECT rowid AS rowid, resource_external_id, key, value, value_type, attribute_type_id, attribute_type_name, observed_at, cleared " +
            "FROM attributes" + DrainClause(max);
        BindMax(cmd, max);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var rowId = RowId(r);
            CaptureObserved(r, rowId, observedRaw);
            list.Add((rowId, new ResourceAttribute
            {
                ResourceExternalId = Str(r, "resource_external_id"),
                Key = Str(r, "key"),
                Value = Str(r, "value"),
                ValueType = Str(r, "value_type"),
                AttributeTypeId = IntOr(r, "attribute_type_id", 0),
                AttributeTypeName = StrOrNull(r, "attribute_type_name"),
                ObservedUtc = UtcOrNow(r, "observed_at"),
                Cleared = IntOr(r, "cleared", 0) != 0
            }));
        }
        return list;
    }

    /// <summary>
    /// Single place where this class delegates timestamp parsing, so every reader parses the same
    /// format.
    /// </summary>
    private static DateTime ParseUtc(string s) => CollectorCacheDb.ParseUtc(s);

    /// <summary>`` WHERE uploaded = 0 ORDER BY rowid LIMIT $max `` for a capped drain; empty for an uncapped
    /// snapshot. The batch takes the oldest uploaded=0 rows in insertion (rowid) order.</summary>
    private static string DrainClause(int? max) => max.HasValue ? " WHERE uploaded = 0 ORDER BY rowid LIMIT $max" : string.Empty;

    /// <summary>
    /// $max is bound exactly when DrainClause emits it. Both test max.HasValue, so changing one
    /// without the other leaves an unbound or unused parameter.
    /// </summary>
    private static void BindMax(SqliteCommand cmd, int? max)
    {
        if (max.HasValue)
            cmd.Parameters.AddWithValue("$max", max.Value);
    }

    /// <summary>
    /// Depends on every SELECT aliasing rowid as "rowid".
    /// </summary>
    private static long RowId(SqliteDataReader r) => r.GetInt64(r.GetOrdinal("rowid"));

    private static string Str(SqliteDataReader r, string col) => r.GetString(r.GetOrdinal(col));

    private static string? StrOrNull(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? null : r.GetString(ord);
    }

    private static string StrOrEmpty(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? string.Empty : r.GetString(ord);
    }

    private static int IntOr(SqliteDataReader r, string col, int fallback)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? fallback : r.GetInt32(ord);
    }

    private static double Dbl(SqliteDataReader r, string col) => r.GetDouble(r.GetOrdinal(col));

    /// <summary>
    /// Unlike UtcOrNow, this has no null fallback, so metric, event and log timestamps are read as
    /// required values.
    /// </summary>
    private static DateTime Utc(SqliteDataReader r, string col) => ParseUtc(r.GetString(r.GetOrdinal(col)));

    private static DateTime UtcOrNow(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? DateTime.UtcNow : ParseUtc(r.GetString(ord));
    }

    private static Guid GuidOrEmpty(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        // Guid.Parse throws FormatException on non-null text that is not a guid; the guid lookup
        // methods use TryParse and skip such rows instead.
        return r.IsDBNull(ord) ? Guid.Empty : Guid.Parse(r.GetString(ord));
    }

    private static bool BoolOrFalse(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        // Stored integers are read as flags: NULL or 0 gives false, any other value gives true.
        return !r.IsDBNull(ord) && r.GetInt64(ord) != 0;
    }

    private static void CaptureObserved(SqliteDataReader r, long rowId, Dictionary<long, string>? observedRaw)
    {
        // A null map turns capture off, as on the snapshot path. A null observed_at adds no entry,
        // so callers must allow for missing rowids.
        if (observedRaw == null) return;
        var ord = r.GetOrdinal("observed_at");
        if (!r.IsDBNull(ord)) observedRaw[rowId] = r.GetString(ord);
    }

    /// <summary>
    /// Metrics capture no raw timestamps, because ReadPendingBatchTagged has no map for them.
    /// </summary>
    private List<(long RowId, Metric Row)> ReadMetrics(int? max)
    {
        var list = new List<(long, Metric)>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            "SELECT rowid AS rowid, resource_external_id, name, value, unit, timestamp_utc, metric_type_id, metric_type_name " +
            "FROM metrics" + DrainClause(max);
        BindMax(cmd, max);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add((RowId(r), new Metric
            {
                ResourceExternalId = Str(r, "resource_external_id"),
                Name = Str(r, "name"),
                Value = Dbl(r, "value"),
                Unit = StrOrNull(r, "unit"),
                TimestampUtc = Utc(r, "timestamp_utc"),
                MetricTypeId = IntOr(r, "metric_type_id", 0),
                MetricTypeName = StrOrNull(r, "metric_type_name")
            }));
        }
        return list;
    }

    private List<(long RowId, Event Row)> ReadEvents(int? max, Dictionary<long, string>? timestampRaw = null)
    {
        var list = new List<(long, Event)>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            "SELECT rowid AS rowid, resource_external_id, type, message, severity, timestamp_utc, raw_data, event_guid, is_open, title " +
            "FROM events" + DrainClause(max);
        BindMax(cmd, max);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var rowId = RowId(r);
            // The raw text is stored before parsing, keyed by the same rowid as the tagged row.
            if (timestampRaw != null) timestampRaw[rowId] = Str(r, "timestamp_utc");
            list.Add((rowId, new Event
            {
                ResourceExternalId = StrOrNull(r, "resource_external_id"),
                Type = Str(r, "type"),
                Message = StrOrNull(r, "message"),
                Severity = Str(r, "severity"),
                TimestampUtc = Utc(r, "timestamp_utc"),
                RawData = StrOrNull(r, "raw_data"),
                EventGuid = GuidOrEmpty(r, "event_guid"),
                IsOpen = IntOr(r, "is_open", 1) != 0,
                Title = StrOrNull(r, "title")
            }));
        }
        return list;
    }

    private List<(long RowId, LogEntry Row)> ReadLogs(int? max)
    {
        var list = new List<(long, LogEntry)>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            "SELECT rowid AS rowid, resource_external_id, timestamp_utc, severity_number, severity_text, body, source, scope_name, attributes_json " +
            "FROM logs" + DrainClause(max);
        BindMax(cmd, max);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add((RowId(r), new LogEntry
            {
                ResourceExternalId = Str(r, "resource_external_id"),
                TimestampUtc = Utc(r, "timestamp_utc"),
                SeverityNumber = IntOr(r, "severity_number", 9),
                SeverityText = StrOrNull(r, "severity_text"),
                Body = StrOrNull(r, "body"),
                Source = StrOrNull(r, "source"),
                ScopeName = StrOrNull(r, "scope_name"),
                AttributesJson = StrOrNull(r, "attributes_json")
            }));
        }
        return list;
    }

    /// <summary>
    /// Releases the connection that every query in this class runs on.
    /// </summary>
    public void Dispose() => _conn.Dispose();
}

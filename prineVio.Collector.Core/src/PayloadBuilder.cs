using System.Globalization;
using System.Text.Json;
using prineVio.Collector.Core.Logging;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

public static class PayloadBuilder
{
    /// <summary>
    /// Limits apply per line and to the count of lines: 12 failures give 10 clipped lines plus "…
    /// and 2 more.".
    /// </summary>
    private const int MaxFailureLineLength = 300;
    private const int MaxFailureLines = 10;

    /// <summary>Script key for the single per-target permission-gap finding.</summary>
    public const string PermissionGapKey = "privileges";

    /// <summary>Script key for the single per-target AG-listener finding.</summary>
    public const string ListenerAddressedKey = "listener";

    /// <summary>Script key for the single per-target cloud-sync-rejection finding.</summary>
    public const string SyncRejectionKey = "sync.rejected";

    /// <summary>
    /// Deliberately does NOT dedupe on (resourceExternalId, key). Two metrics that
    /// map to the same AttributeTypeId on the same resource are legitimate, and
    /// local dedupe would hide genuine history.
    /// </summary>
    public static void AddAttribute(CollectionPayload payload, string resourceId, string key, string value, int attributeTypeId = 0, string? attributeTypeName = null, string? scriptId = null)
    {
        // Empty values are dropped, so an empty string can never reach the payload as a value.
        if (string.IsNullOrEmpty(value)) return;
        payload.Attributes.Add(new ResourceAttribute
        {
            ResourceExternalId = resourceId,
            Key = key,
            Value = value,
            ValueType = "string",
            AttributeTypeId = attributeTypeId,
            AttributeTypeName = string.IsNullOrEmpty(attributeTypeName) ? key : attributeTypeName,
            ScriptId = scriptId
        });
    }

    /// <summary>
    /// Adds a driver-typed value as an attribute, serialised with its value
    /// type; null or empty results are skipped.
    /// </summary>
    public static void AddAttribute(CollectionPayload payload, string resourceId, string key, object value, int attributeTypeId = 0, string? attributeTypeName = null, string? scriptId = null)
    {
        if (value is null) return;
        // The value type comes from the CLR type, so 5 and 5.0 are sent as "int" and "double".
        var (serialized, valueType) = SerializeValue(value);
        if (string.IsNullOrEmpty(serialized)) return;
        payload.Attributes.Add(new ResourceAttribute
        {
            ResourceExternalId = resourceId,
            Key = key,
            Value = serialized,
            ValueType = valueType,
            AttributeTypeId = attributeTypeId,
            AttributeTypeName = string.IsNullOrEmpty(attributeTypeName) ? key : attributeTypeName,
            ScriptId = scriptId
        });
    }

    /// <summary>
    /// Applies one mapping's value: a metric when the mapping has a metric
    /// type and a numeric value, an attribute unless the mapping is
    /// metric-only. Returns how many entries were added.
    /// </summary>
    public static int AddMappedValue(
        CollectionPayload payload,
        string resourceExternalId,
        AttributeMapping attr,
        double? metricValue,
        string? stringValue,
        DateTime timestampUtc)
    {
        var added = 0;
        // A metric needs both a positive metric type ID and a value; null MetricTypeId counts as
        // absent.
        if (attr.MetricTypeId is > 0 && metricValue is { } metric)
        {
            payload.Metrics.Add(new Metric
            {
                ResourceExternalId = resourceExternalId,
                Name = attr.AttributePath,
                Value = metric,
                TimestampUtc = timestampUtc,
                MetricTypeId = attr.MetricTypeId.Value,
                MetricTypeName = attr.AttributePath
            });
            added++;
        }

        // Empty strings are filtered here too, so the return count matches what AddAttribute
        // actually adds.
        if (!attr.MetricOnly && !string.IsNullOrEmpty(stringValue))
        {
            AddAttribute(payload, resourceExternalId, attr.AttributePath, stringValue,
                attr.AttributeTypeId ?? 0);
            added++;
        }

        return added;
    }

    /// <summary>
    /// This event has no EventGuid, so each call adds a separate event instead of updating one in
    /// place.
    /// </summary>
    public static void AddError(CollectionPayload payload, string message, string? resourceId = null)
    {
        payload.Events.Add(new Models.Event
        {
            ResourceExternalId = resourceId,
            Type = "collector.error",
            Message = message,
            Severity = "error",
            TimestampUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Deterministic per-(script, target) identity so a failing script fires
    /// ONE problem event that updates in place each cycle and is resolved
    /// when the script recovers — never a fresh event per run. Salted like
    /// every resource ID so multi-tenant targets don't collide on receivers.
    /// </summary>
    public static Guid ScriptFailureEventGuid(string scriptId, string targetExternalId)
        => GuidUtility.FromTenantKey($"collector.query.error|{targetExternalId}|{scriptId}");

    /// <summary>
    /// First few failure lines, engine context scrubbed, long lines clipped —
    /// the operator message must say "table does not exist" without dumping
    /// credentials or half a stack trace into the portal list.
    /// </summary>
    public static string FormatFailureDetails(IReadOnlyList<string> failures)
    {
        // Scrubbing runs before clipping, so the cut can never leave part of a value that
        // scrubbing would have removed.
        var lines = failures.Take(MaxFailureLines)
            .Select(LogRedaction.Scrub)
            .Select(f => f.Length <= MaxFailureLineLength ? f : f[..MaxFailureLineLength] + "…");
        var body = string.Join("\n", lines);
        // The count of omitted lines uses the full list, not the taken part.
        if (failures.Count > MaxFailureLines)
            body += $"\n… and {failures.Count - MaxFailureLines} more.";
        return body;
    }

    /// <summary>
    /// Raises (or updates in place, same identity) the diagnosable Error
    /// event for a script that failed its last run — the portal's target
    /// page lists open Errors, and this is the row that tells an operator
    /// WHY e.g. MemoryAllocations returned nothing.
    /// </summary>
    public static void AddScriptFailureEvent(
        CollectionPayload payload,
        string scriptId,
        string targetExternalId,
        IReadOnlyList<string> failures)
    {
        var details = FormatFailureDetails(failures);

        // Uses the same GUID as the recovery event, so the open and closed states land on one
        // record.
        payload.Events.Add(new Models.Event
        {
            EventGuid = ScriptFailureEventGuid(scriptId, targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.query.error",
            Title = failures.Count == 1
                ? $"Collection script '{scriptId}' failed"
                : $"Collection script '{scriptId}' failed against {failures.Count} object(s)",
            Message = details,
            Severity = "warning",
            IsOpen = true,
            TimestampUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Closes the script's failure event when a later run succeeds — the
    /// portal resolves it and its owner is notified the problem cleared.
    /// </summary>
    public static void AddScriptRecoveryEvent(CollectionPayload payload, string scriptId, string targetExternalId)
    {
        payload.Events.Add(new Models.Event
        {
            EventGuid = ScriptFailureEventGuid(scriptId, targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.query.error",
            Title = $"Collection script '{scriptId}' recovered",
            Message = $"Script '{scriptId}' completed without errors on its latest run.",
            Severity = "info",
            IsOpen = false,
            TimestampUtc = DateTime.UtcNow
        });
    }

    // ── Insufficient permissions (one finding per target) ─────────────────

    /// <summary>
    /// Deterministic per-target identity so the gap is ONE open event that
    /// updates in place every cycle and resolves only when the collector's
    /// login actually holds everything the scripts need — never a fresh
    /// event per run, never a per-script flood.
    /// </summary>
    public static Guid PermissionGapEventGuid(string targetExternalId)
        => GuidUtility.FromTenantKey($"collector.insufficient_permissions|{targetExternalId}");

    /// <summary>
    /// Raises (or updates in place) the single grant-up-front finding for a
    /// target whose login lacks the catalogue's GRANTs. Names the missing
    /// privileges once and lists exactly which scripts were skipped and
    /// why.
    /// </summary>
    public static void AddPermissionGapEvent(
        CollectionPayload payload,
        string targetExternalId,
        IReadOnlyList<string> gaps,
        IReadOnlyCollection<string> missingPrivilegeNames)
    {
        // Gap lines are clipped but not scrubbed, unlike script failures.
        var body = string.Join("\n", gaps
            .Take(MaxFailureLines)
            .Select(g => g.Length <= MaxFailureLineLength ? g : g[..MaxFailureLineLength] + "…"));
        // Privilege names are joined in the order the collection gives them, so a set with no
        // fixed order may change the text from cycle to cycle.
        var message = $"The collector's login is missing: {string.Join(", ", missingPrivilegeNames)}.\nAffected scripts (skipped until granted):\n{body}";
        if (gaps.Count > MaxFailureLines)
            message += $"\n… and {gaps.Count - MaxFailureLines} more.";

        payload.Events.Add(new Models.Event
        {
            EventGuid = PermissionGapEventGuid(targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.insufficient_permissions",
            Title = $"{gaps.Count} collection script(s) skipped — collector login lacks permissions",
            Message = message,
            Severity = "warning",
            IsOpen = true,
            TimestampUtc = DateTime.UtcNow
        });
    }

    // ── Listener addressed as a server (one per target) ────────────────────

    /// <summary>
    /// Deterministic per-target identity for the listener-addressed finding, so it
    /// stays one event that updates in place.
    /// </summary>
    public static Guid ListenerAddressedEventGuid(string targetExternalId)
        => GuidUtility.FromTenantKey($"collector.listener_addressed|{targetExternalId}");

    /// <summary>
    /// Raises (or updates in place) an open event naming the Availability Group
    /// listener the target is addressed through, and the replica currently
    /// answering for it.
    /// </summary>
    public static void AddListenerAddressedEvent(
        CollectionPayload payload,
        string targetExternalId,
        string listenerName,
        string currentReplicaName)
    {
        // A blank replica name is replaced so the sentence still reads correctly.
        var who = string.IsNullOrWhiteSpace(currentReplicaName) ? "another replica" : currentReplicaName;

        payload.Events.Add(new Models.Event
        {
            EventGuid = ListenerAddressedEventGuid(targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.listener_addressed",
            Title = $"This server is addressed through the Availability Group listener '{listenerName}'",
            Message = $"The collector connects to '{listenerName}', which is a listener rather than a "
                    + $"replica. A listener sends the connection to whichever replica currently holds the "
                    + $"primary, so this target is being collected from {who} today and from a different "
                    + $"machine after the next failover — without anything appearing to go wrong.\n\n"
                    + $"Add each replica as its own server instead. The listener stays where it belongs, as "
                    + $"part of the Availability Group.",
            Severity = "warning",
            IsOpen = true,
            TimestampUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Closes the listener event once the target is addressed directly under its
    /// own name.
    /// </summary>
    public static void AddListenerAddressedRecovery(CollectionPayload payload, string targetExternalId)
    {
        // Must reuse ListenerAddressedEventGuid; a different GUID would leave the open event
        // unresolved.
        payload.Events.Add(new Models.Event
        {
            EventGuid = ListenerAddressedEventGuid(targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.listener_addressed",
            Title = "Server is addressed directly",
            Message = "The collector connects to this server by its own name rather than through an "
                    + "Availability Group listener, so its identity no longer changes at a failover.",
            Severity = "info",
            IsOpen = false,
            TimestampUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Closes the gap event once a run completes entirely free of
    /// permission failures — the portal resolves it and notifies the
    /// operator the permissions are in place.
    /// </summary>
    public static void AddPermissionGapRecovery(CollectionPayload payload, string targetExternalId)
    {
        // Must reuse PermissionGapEventGuid so this closes the event AddPermissionGapEvent opened.
        payload.Events.Add(new Models.Event
        {
            EventGuid = PermissionGapEventGuid(targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.insufficient_permissions",
            Title = "Collector permissions restored",
            Message = "The collector's login now holds every permission the collection scripts require.",
            Severity = "info",
            IsOpen = false,
            TimestampUtc = DateTime.UtcNow
        });
    }

    // ── Cloud-rejected sync diagnostic (one per target, auto-clears) ──────

    /// <summary>
    /// Deterministic per-target identity so cloud-side rejections raise ONE
    /// open event that updates in place each cycle and resolves when the
    /// cloud stops rejecting — never a fresh event per run.
    /// </summary>
    public static Guid SyncRejectedEventGuid(string targetExternalId)
        => GuidUtility.FromTenantKey($"collector.sync.rejected|{targetExternalId}");

    /// <summary>
    /// Raises (or updates in place) the diagnostic event for an
    /// AttributeTypeId / MetricTypeId the cloud doesn't recognise. The
    /// usual cause is catalogue drift between this collector and the
    /// cloud. Surfaced as a warning rather than blocking sync because
    /// re-syncing won't help until the versions agree.
    /// </summary>
    public static void AddSyncRejectedEvent(
        CollectionPayload payload,
        string targetExternalId,
        int attributesDropped,
        int metricsDropped,
        IReadOnlyList<string> droppedSamples)
    {
        // Example: 3 attributes and 2 metrics dropped give a total of 5; this int sum can overflow
        // only for extreme counts.
        var total = attributesDropped + metricsDropped;
        // Samples are scrubbed and clipped like script failures.
        var details = droppedSamples.Count > 0
            ? FormatFailureDetails(droppedSamples)
            : "(no samples reported)";

        var message =
            $"The cloud rejected {total} collected value(s) it does not recognise: {details} "
            + "They will be retried; if this persists after an update, the collector and cloud catalogue versions disagree.";

        payload.Events.Add(new Models.Event
        {
            EventGuid = SyncRejectedEventGuid(targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.sync.rejected",
            Title = $"{total} collected value(s) rejected by the cloud",
            Message = message,
            Severity = "warning",
            IsOpen = true,
            TimestampUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Closes the sync-rejected diagnostic when the next sync finds the
    /// cloud accepts every value the collector ships — the portal
    /// resolves the event and notifies the owner.
    /// </summary>
    public static void AddSyncRejectedRecovery(CollectionPayload payload, string targetExternalId)
    {
        // Must reuse SyncRejectedEventGuid so this closes the open rejection event.
        payload.Events.Add(new Models.Event
        {
            EventGuid = SyncRejectedEventGuid(targetExternalId),
            ResourceExternalId = targetExternalId,
            Type = "collector.sync.rejected",
            Title = "Cloud sync rejections resolved",
            Message = "The cloud is no longer rejecting any collected value from this target.",
            Severity = "info",
            IsOpen = false,
            TimestampUtc = DateTime.UtcNow
        });
    }

    public static (string value, string dataType) SerializeValue(object? obj)
    {
        // Null gives an empty value, and the object overload of AddAttribute then drops it.
        if (obj is null) return ("", "null");
        return obj switch
        {
            string s => (s, "string"),
            bool b => (b.ToString().ToLower(), "bool"),
            int or long or short or byte or sbyte or uint or ulong or ushort => (Convert.ToString(obj, CultureInfo.InvariantCulture) ?? "", "int"),
            float or double or decimal => (Convert.ToString(obj, CultureInfo.InvariantCulture) ?? "", "double"),
            DateTime dt => (dt.ToString("O"), "datetime"),
            DateTimeOffset dto => (dto.ToString("O"), "datetime"),
            Guid g => (g.ToString(), "string"),
            _ => (Convert.ToString(obj, CultureInfo.InvariantCulture) ?? "", "string")
        };
    }

    public static async Task<int> ProcessQueryResultsAsync(
        CollectionPayload payload,
        System.Data.Common.DbDataReader reader,
        string serverId,
        AdHocQuery query,
        CancellationToken ct = default)
    {
        // Column names are read once, before the rows, since the reader's schema stays fixed.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToList();
        var processed = 0;
        var skipped = 0;

        while (await reader.ReadAsync(ct))
        {
            // The first column is the row identity; it is converted to a string, so numeric keys
            // work too.
            var firstColValue = reader.IsDBNull(0) ? null : reader.GetValue(0)?.ToString();
            // Rows with no identity would all share one resource ID, so they are counted and
            // reported instead of being added.
            if (string.IsNullOrEmpty(firstColValue))
            { skipped++; continue; }

            processed++;
            // Example: server "s1", query "dbs" and row "master" give "s1/dbs/master"; a repeated
            // first value repeats the ID.
            var resourceExternalId = $"{serverId}/{query.Name}/{firstColValue}";

            if (!string.IsNullOrEmpty(query.ResourceType))
                payload.Resources.Add(new Resource
                {
                    ExternalId = resourceExternalId,
                    Name = firstColValue,
                    Type = query.ResourceType,
                    ParentExternalId = serverId,
                    Source = payload.Source
                });

            // Starts at 1 because column 0 is already used as the resource name; the metric column
            // 1 is also kept as an attribute.
            for (var i = 1; i < reader.FieldCount; i++)
                if (!reader.IsDBNull(i))
                    AddAttribute(payload, resourceExternalId, columns[i], reader.GetValue(i));

            // Metric = second column when numeric (first is the name/label).
            if (query.IsMetric && reader.FieldCount >= 2 && !reader.IsDBNull(1)
                && NumericCoercion.TryToDouble(reader.GetValue(1), out var metricDouble))
            {
                // This metric has no MetricTypeId and uses the time the row was read.
                payload.Metrics.Add(new Metric
                {
                    ResourceExternalId = resourceExternalId,
                    Name = columns[1],
                    Value = metricDouble,
                    TimestampUtc = DateTime.UtcNow
                });
            }
        }

        // One info event sums up all skipped rows, so the payload does not get one event per row.
        if (skipped > 0)
            payload.Events.Add(new Models.Event
            {
                Type = "collector.query.info",
                Message = $"Query '{query.Name}' skipped {skipped} row(s) with null/empty resource ID",
                Severity = "info",
                TimestampUtc = DateTime.UtcNow
            });

        return processed;
    }
}

namespace prineVio.Collector.Core.Models;

/// <summary>
/// Per-script reliability record emitted by SqlCheckMateEngine
/// and converted to a Resource row by the adapter.
/// </summary>
public class ScriptRunRecord
{
    /// <summary>
    /// Ties this record to the target's resource; the adapter keys the converted row by it.
    /// </summary>
    public Guid ResourceGuid { get; set; }
    public string ScriptId { get; set; } = string.Empty;
    public int ScriptTypeId { get; set; }

    /// <summary>
    /// Failed, PermissionDenied and TimedOut are independent flags; nothing here forces one to
    /// imply another.
    /// </summary>
    public bool Failed { get; set; }
    public bool PermissionDenied { get; set; }
    public bool TimedOut { get; set; }
    /// <summary>
    /// True when the script did NOT run in this cycle. Distinct from
    /// <see cref="Failed"/> so the status line never shows a false failure.
    /// </summary>
    public bool Deferred { get; set; }

    public DateTime StartedUtc { get; set; }
    public DateTime CompletedUtc { get; set; }
    /// <summary>
    /// Null means no row count was reported, which is distinct from zero rows returned.
    /// </summary>
    public int? RowCount { get; set; }
    public int AttributeCount { get; set; }
    public int EventCount { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// A cycle's record that a container was enumerated and which child
/// instances it returned. The platform uses these to reconcile stale
/// links: a child no longer seen in an observed scope can be dropped.
/// </summary>
public class EnumeratedScope
{
    /// <summary>
    /// One scope is one parent and one child type; children of another type under the same parent
    /// are not covered by it.
    /// </summary>
    public string ParentExternalId { get; set; } = string.Empty;
    public string ChildResourceType { get; set; } = string.Empty;
    /// <summary>
    /// An empty list still records that the scope was enumerated and found nothing.
    /// </summary>
    public List<string> SeenChildExternalIds { get; set; } = new();
    public DateTime ObservedUtc { get; set; }
}

/// <summary>
/// A discovered managed instance, container, or individually
/// salient child resource. Host-level rollups (CPU, memory, disk,
/// process counts, per-database sizes readable as instance
/// properties) are deliberately NOT Resources — they're attributes
/// on the parent. Per-job success/failure, schema-change events,
/// sessions, locks, and queries become their own Resources because
/// they have independent value and independent lifecycles.
/// </summary>
public class Resource
{
    public string ExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Null means the resource has no parent in this payload.
    /// </summary>
    public string? ParentExternalId { get; set; }
    public string? Status { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? Location { get; set; }
    public DateTime ObservedUtc { get; set; }

    /// <summary>
    /// Set by the adapter before flush. A host enricher may set
    /// IdentityKey for stacking resolution.
    /// </summary>
    public Guid ResourceGuid { get; set; }
    public string? IdentityKey { get; set; }

    /// <summary>
    /// Write-time containment parent. When set, the platform assigns the
    /// parent only when the node has none.
    /// </summary>
    public bool ParentIfUnclaimed { get; set; }
}

/// <summary>
/// One attribute sample/property curated by the adapter.
/// Sent by value (catalog name), never by platform PK.
/// </summary>
public class ResourceAttribute
{
    public string ResourceExternalId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Free-text type tag; defaults to "string" when the adapter does not set one.
    /// </summary>
    public string ValueType { get; set; } = "string";
    public int AttributeTypeId { get; set; }
    public string? AttributeTypeName { get; set; }

    /// <summary>
    /// Observation time of this attribute value.
    /// </summary>
    public DateTime ObservedUtc { get; set; }

    /// <summary>
    /// Logical collection/window id of the key snapshot this attribute belongs to.
    /// </summary>
    public string? ScriptId { get; set; }

    /// <summary>
    /// When true, the platform clears the current value instead of writing
    /// <see cref="Value"/>.
    /// </summary>
    public bool Cleared { get; set; }
}

/// <summary>
/// A numeric measurement. Always named with a unit suffix in the
/// repo config — check_CPU_Percent, check_FreeMemory_GB, etc. —
/// never a bare "CPU".
/// </summary>
public class Metric
{
    public string ResourceExternalId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double Value { get; set; }
    public string? Unit { get; set; }
    public DateTime TimestampUtc { get; set; }
    public int MetricTypeId { get; set; }
    public string? MetricTypeName { get; set; }
}

/// <summary>
/// An operational event of any severity — from informational (backup
/// completed) through terminal failure (database SUSPECT).
/// Events attach to any resource type.
/// </summary>
/// <remarks>
///  • <see cref="IsOpen"/> = true  → live/actionable.
///  • <see cref="IsOpen"/> = false → informational outcome marker (job
///    succeeded, replica synchronized, backup completed, database returned
///    ONLINE).
/// </remarks>
public class Event
{
    public string? ResourceExternalId { get; set; }
    public string Type { get; set; } = string.Empty;

    public int EventTypeId { get; set; }

    public string? Title { get; set; }

    /// <summary>
    /// Severity as text:
    ///   critical — data loss or immediate outage risk
    ///   high     — significant impact, needs action
    ///   warning  — potential problem, needs attention
    ///   info     — informational, routine, auditable (job success,
    ///              replica synchronized, backup completed,
    ///              database returned ONLINE, startup, new backup)
    /// </summary>
    public string Severity { get; set; } = "info";

    public string? Message { get; set; }

    /// <summary>
    /// UTC instant the event occurred.
    /// </summary>
    public DateTime TimestampUtc { get; set; }

    /// <summary>The event body (agent/JSON text).</summary>
    public string? RawData { get; set; }

    /// <summary>
    /// Whether this is an open, actionable event. true = live;
    /// false = an informational outcome marker.
    /// </summary>
    public bool IsOpen { get; set; } = true;

    /// <summary>
    /// Identifier of this event.
    /// </summary>
    public Guid EventGuid { get; set; }
}

public class LogEntry
{
    /// <summary>
    /// External ID of the resource that emitted this log entry.
    /// </summary>
    public string ResourceExternalId { get; set; } = string.Empty;

    /// <summary>
    /// Time the log was generated at the source (UTC).
    /// </summary>
    public DateTime TimestampUtc { get; set; }

    /// <summary>
    /// Default 9 applies when the source reports no severity; SeverityText is optional alongside
    /// it.
    /// </summary>
    public int SeverityNumber { get; set; } = 9;
    public string? SeverityText { get; set; }

    public string? Body { get; set; }
    public string? Source { get; set; }
    public string? ScopeName { get; set; }
    /// <summary>
    /// Extra attributes as serialized JSON text, or null when there are none.
    /// </summary>
    public string? AttributesJson { get; set; }
}

/// <summary>
/// A database connection target monitored by the collector.
/// </summary>
public class DatabaseTarget
{
    public Guid ResourceGuid { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "sqlserver";

    /// <summary>Auth mode: "windows" or "sqllogin". Determines authentication method for host script execution.</summary>
    public string AuthMode { get; set; } = "sqllogin";

    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// Zero is the unset value.
    /// </summary>
    public int Port { get; set; }
    public string Database { get; set; } = string.Empty;
    /// <summary>
    /// Holds credentials in plain text; logging it should go through LogRedaction.Scrub.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    /// <summary>True when imported from SQL Server instance enumeration (not user-created).</summary>
    public bool IsAutoDiscovered { get; set; }

    /// <summary>
    /// Auto-discovered targets whose resource guid is still Guid.Empty;
    /// they remain visible for configuration only.
    /// </summary>
    public bool IsSummaryOnly =>
        IsAutoDiscovered && ResourceGuid == Guid.Empty;

    /// <summary>
    /// Maximum rows to keep per ad-hoc query target.
    /// Default: 50.
    /// </summary>
    public int TopN { get; set; } = 50;

    /// <summary>
    /// An empty list means the target runs no ad-hoc queries.
    /// </summary>
    public List<AdHocQuery> Queries { get; set; } = new();
}

/// <summary>
/// User-defined SQL query executed per polling cycle against a single database target.
/// ResourceType maps to Resources.Type. Column names populate the
/// attributes; Metrics.Name / TimestampUtc are only filled when IsMetric is true.
/// </summary>
public class AdHocQuery
{
    /// <summary>Display name for the query target — becomes Resources.Name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Platform Resources.Type for each row of results.
    /// </summary>
    public string? ResourceType { get; set; }

    /// <summary>The SQL query text to execute.</summary>
    public string Sql { get; set; } = string.Empty;

    /// <summary>Per-query timeout in seconds. Default 30.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// True if this query returns metrics, it should include columns named
    /// Value, Unit, and TimestampUtc (or use aliases). All other columns become attributes.
    /// False (default) returns state/config — all columns become attributes directly.
    /// </summary>
    public bool IsMetric { get; set; }
}

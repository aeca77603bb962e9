/*
 * Records an event raised for a resource, with optional trace and exception context. Its lifecycle
 * status is worked out from three timestamps rather than stored, so setting one of those
 * timestamps is the only way an event moves from stage to stage.
 */
using prineVio.Core.Enums;
using prineVio.Core.Types;

namespace prineVio.Core.Entities;

public class ResourceEventEntity : EntityBase
{
    public long ResourceId { get; set; }

    public int EventTypeCategory { get; set; }
    public int EventTypeSubId { get; set; }

    public OTelLogLevel Severity { get; set; } = OTelLogLevel.Information;

    public string Summary { get; set; } = string.Empty;

    public string? Details { get; set; }

    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

    public DateTime? AcknowledgedAt { get; set; }

    public DateTime? ResolvedAt { get; set; }

    public DateTime? ClosedAt { get; set; }

    // OTelLog context
    public string? TraceId { get; set; }
    public string? SpanId { get; set; }
    public byte TraceFlags { get; set; }
    public string? InstrumentationScopeName { get; set; }
    public string? InstrumentationScopeVersion { get; set; }

    // OTelLog exception context
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
    public string? ExceptionStacktrace { get; set; }
    
    public (int Category, int SubId) EventType => (EventTypeCategory, EventTypeSubId);
    
    /// <summary>
    /// The latest stage set wins, whatever order the timestamps were set in. For example, an event
    /// with AcknowledgedAt and ClosedAt set but no ResolvedAt reports Closed.
    /// </summary>
    public EventStatus Status
    {
        get
        {
            if (ClosedAt.HasValue)
                return EventStatus.Closed;
            if (ResolvedAt.HasValue)
                return EventStatus.Resolved;
            if (AcknowledgedAt.HasValue)
                return EventStatus.Acknowledged;

            return EventStatus.Open;
        }
    }
    
    /// <summary>
    /// An empty string counts as no exception, the same as null.
    /// </summary>
    public bool HasException => !string.IsNullOrEmpty(ExceptionType);
    
    public bool HasTraceContext => !string.IsNullOrEmpty(TraceId);
}

public enum EventStatus
{
    Open = 0,
    Acknowledged = 1,
    Resolved = 2,
    Closed = 3
}

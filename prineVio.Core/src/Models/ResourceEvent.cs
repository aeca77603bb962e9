/*
 * Holds one event raised against a resource, carrying the event's and the resource's id and guid,
 * its type, text fields, severity and lifecycle timestamps. The derived members Status, IsIgnored
 * and TimestampUtc are read-only and computed from stored timestamps, so they cannot disagree with
 * them.
 */
using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

public class ResourceEvent : IEntitySummary
{
    public int EventId { get; set; }
    public Guid EventGuid { get; set; }
    public Guid ResourceGuid { get; set; }
    public int ResourceId { get; set; }
    [StringLength(500)] public string ResourceName { get; set; } = "";
    [StringLength(500)] public string? ParentResourceName { get; set; }
    public int EventTypeId { get; set; }
    [StringLength(200)] public string EventTypeName { get; set; } = "";
    [StringLength(500)] public string? Source { get; set; }
    [StringLength(500)] public string? Title { get; set; }
    [StringLength(4000)] public string? Details { get; set; }
    [StringLength(50)] public string? Category { get; set; }
    [StringLength(100)] public string? SubCategory { get; set; }
    [StringLength(50)] public string Severity { get; set; } = "";
    [StringLength(100)] public string? ReferenceId { get; set; }
    public bool IsOpen { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    /// <summary>Derived for UI: Open when not closed, resolved, or acknowledged.</summary>
    public string Status
    {
        get
        {
            // The checks run in precedence order, closed over resolved over acknowledged. An event
            // with both AcknowledgedAtUtc and ClosedAtUtc set reports "Closed". Status reads only
            // these three timestamps, and IsOpen plays no part in it.
            if (ClosedAtUtc != null) return "Closed";
            if (ResolvedAtUtc != null) return "Resolved";
            if (AcknowledgedAtUtc != null) return "Acknowledged";
            return "Open";
        }
    }

    public DateTime? LastConfirmedAtUtc { get; set; }
    /// <summary>MPS-487: when the operator muted this event's source (null = not ignored).
    /// IsIgnored derives from it.</summary>
    public DateTime? SuppressedAtUtc { get; set; }
    [StringLength(200)] public string? SuppressionReason { get; set; }
    /// <summary>
    /// Only the timestamp decides this. A SuppressionReason set without SuppressedAtUtc still
    /// leaves the event not ignored.
    /// </summary>
    public bool IsIgnored => SuppressedAtUtc != null;

    /// <summary>Alias for CreatedAtUtc for UI display.</summary>
    public DateTime TimestampUtc => CreatedAtUtc;

    /// <summary>MPS-252: Whether this event type has remediation recipes.</summary>
    public bool Remediable { get; set; }
}

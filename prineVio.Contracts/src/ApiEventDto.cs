/*
 * One event on a resource, as the API returns it, with source, severity, title, details, category,
 * subcategory and a reference id as optional strings.
 */
namespace prineVio.Contracts;

public class ApiEventDto
{
    public int EventId { get; set; }
    public Guid EventGuid { get; set; }
    public Guid ResourceGuid { get; set; }
    public int? ResourceId { get; set; }
    public string? ResourceName { get; set; }
    public string? ParentResourceName { get; set; }
    public int EventTypeId { get; set; }
    public string? Source { get; set; }
    public string? Severity { get; set; }
    public string? Title { get; set; }
    public string? Details { get; set; }
    public string? Category { get; set; }
    public string? SubCategory { get; set; }
    public string? ReferenceId { get; set; }
    public bool IsOpen { get; set; }
    /// <summary>
    /// Creation and last-update times are required; the confirmation, acknowledgement, resolution,
    /// closing and suppression times are nullable, and SuppressionReason sits beside
    /// SuppressedAtUtc.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }
    public DateTime? LastConfirmedAtUtc { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime? SuppressedAtUtc { get; set; }
    public string? SuppressionReason { get; set; }
}

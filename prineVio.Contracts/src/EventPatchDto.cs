/*
 * Lists the event fields a patch can set: acknowledge, resolve, close and suppress times, a
 * suppression reason, or clearing suppression.
 */
namespace prineVio.Contracts;

public class EventPatchDto
{
    public DateTime? AcknowledgedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public DateTime? SuppressedAtUtc { get; set; }
    public string? SuppressionReason { get; set; }
    public bool ClearSuppression { get; set; }
}

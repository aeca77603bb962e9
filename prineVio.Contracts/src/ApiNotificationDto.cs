/*
 * Carries one notification as read from the API: its id, type and severity ids, subject, optional
 * body and link, and creation and read times.
 */
namespace prineVio.Contracts;

public class ApiNotificationDto
{
    public Guid NotificationGuid { get; set; }
    public int NotificationTypeId { get; set; }
    public int SeverityId { get; set; }
    public string Subject { get; set; } = "";
    public string? BodyMarkdown { get; set; }
    public string? ActionUrl { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ReadAtUtc { get; set; }
}

/*
 * Holds one notification message with its type, time and read flag.
 */
using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

public class Notification
{
    public Guid Id { get; set; }
    public NotificationType Type { get; set; }

    [StringLength(1000)]
    public string Message { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public bool IsRead { get; set; }
}

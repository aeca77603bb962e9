/*
 * Inbox notifications; the list starts empty, never null.
 */
namespace prineVio.Contracts;

public class ApiInboxResponse
{
    public List<ApiNotificationDto> Items { get; set; } = new();
}

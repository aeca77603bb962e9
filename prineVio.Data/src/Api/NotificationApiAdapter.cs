/*
 * Reads the notification inbox through the API client and copies each row into the core
 * NotificationApiItem shape, and passes mark-as-read straight through.
 */
using prineVio.Core.Services;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>
/// <see cref="INotificationApi"/> backed by <see cref="ApiQueryClient"/>.
/// </summary>
public sealed class NotificationApiAdapter : INotificationApi
{
    private readonly ApiQueryClient _client;

    public NotificationApiAdapter(ApiQueryClient client) => _client = client;

    public async Task<IReadOnlyList<NotificationApiItem>> GetInboxAsync(bool unreadOnly = false, int take = 100, CancellationToken ct = default)
    {
        // This is a single read capped at take, with no paging beyond it.
        var response = await _client.GetInboxAsync(unreadOnly, 0, take, ct);
        // A null response or a null item list yields an empty list rather than null.
        if (response?.Items is null)
            return [];

        var items = new List<NotificationApiItem>(response.Items.Count);
        foreach (var dto in response.Items)
        {
            // The notification GUID and type id become MessageGuid and MessageTypeId; the other
            // fields copy across unchanged.
            items.Add(new NotificationApiItem
            {
                MessageGuid = dto.NotificationGuid,
                MessageTypeId = dto.NotificationTypeId,
                SeverityId = dto.SeverityId,
                Subject = dto.Subject,
                BodyMarkdown = dto.BodyMarkdown,
                ActionUrl = dto.ActionUrl,
                CreatedAtUtc = dto.CreatedAtUtc,
                ReadAtUtc = dto.ReadAtUtc
            });
        }
        return items;
    }

    public Task<bool> MarkReadAsync(Guid messageGuid, CancellationToken ct = default)
        => _client.MarkInboxItemReadAsync(messageGuid, ct);
}

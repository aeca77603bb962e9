/*
 * Drives NotificationService through a hand-written INotificationApi that records the page size it
 * is asked for and every message marked read, and can be made to throw. One run covers unread
 * counts mixing server and local notices, marking read once, surviving a failed refresh, and the
 * change event. It also checks the service built without an API, then the asset version token.
 */
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using prineVio.Core.Services;

namespace prineVio.Core.Tests;

public class ServiceTests
{
    /// <summary>
    /// Fake inbox: GetInboxAsync throws while Down is set, and MarkReadAsync records each guid it
    /// receives.
    /// </summary>
    private sealed class Inbox : INotificationApi
    {
        public List<NotificationApiItem> Items { get; } = [];
        public List<Guid> MarkedRead { get; } = [];
        public bool Down { get; set; }
        public int? Take { get; private set; }

        public Task<IReadOnlyList<NotificationApiItem>> GetInboxAsync(bool unreadOnly = false, int take = 100, CancellationToken ct = default)
        {
            Take = take;
            // The throw expression throws during the call itself rather than returning a faulted
            // task.
            return Down ? throw new HttpRequestException("down") : Task.FromResult<IReadOnlyList<NotificationApiItem>>(Items.ToList());
        }

        public Task<bool> MarkReadAsync(Guid messageGuid, CancellationToken ct = default)
        {
            // List<T> is not thread-safe, so adds are done under a lock.
            lock (MarkedRead) MarkedRead.Add(messageGuid);
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task Bell_counts_unread_marks_read_through_the_api_and_survives_an_outage()
    {
        var t0 = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var api = new Inbox();
        api.Items.Add(new NotificationApiItem { MessageGuid = Guid.NewGuid(), Subject = "Disk", BodyMarkdown = " ", SeverityId = 8103, CreatedAtUtc = t0 });
        api.Items.Add(new NotificationApiItem { MessageGuid = Guid.NewGuid(), Subject = "Seen", ReadAtUtc = t0, CreatedAtUtc = t0.AddHours(1) });
        var bell = new NotificationService(api);
        var changes = 0;
        bell.OnChange += () => changes++;

        // Unread is 2: "Disk" from the server plus the local "Copied"; "Seen" already has a read
        // time.
        await bell.RefreshAsync();
        bell.AddNotification("Copied");
        Assert.Equal(100, api.Take);
        Assert.Equal(2, bell.UnreadCount);
        var disk = bell.GetNotifications().Single(n => n.Message == "Disk");
        // The title comes from the subject, and severity id 8103 maps to Error.
        Assert.Equal(NotificationType.Error, disk.Type);

        bell.MarkAsRead(disk.Id);
        // A second mark of the same notice changes nothing and sends no second API call.
        bell.MarkAsRead(disk.Id);
        Assert.Equal(1, bell.UnreadCount);
        api.Down = true;
        // A failed refresh does not throw and keeps the three notices already held.
        await bell.RefreshAsync();
        Assert.Equal(3, bell.GetNotifications().Count);
        // Only "Disk" ever reaches the API; marking the local notice stays local.
        bell.MarkAllAsRead();
        Assert.Equal(0, bell.UnreadCount);
        Assert.Equal([disk.Id], api.MarkedRead);
        Assert.Equal(4, changes);

        // Without an API, refresh does nothing and local notices still count as unread.
        var local = new NotificationService();
        await local.RefreshAsync();
        local.AddNotification("Saved", NotificationType.Success);
        Assert.Equal(1, local.UnreadCount);
    }

    [Fact]
    public void The_asset_version_token_joins_version_and_short_sha_or_falls_back()
    {
        // Version and the first eight characters of the sha, joined by a hyphen; blank inputs give
        // Fallback.
        Assert.Equal("1.2.0-abcdef12", AssetVersion.Token("1.2.0", "abcdef1234567"));
        Assert.Equal(AssetVersion.Fallback, AssetVersion.Token(" ", ""));
    }
}

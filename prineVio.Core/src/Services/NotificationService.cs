using prineVio.Core.Models;
using prineVio.Core.Services;
namespace prineVio.Core.Services;
/// <summary>
/// A notification row as returned by the server's inbox endpoint.
/// </summary>
public sealed class NotificationApiItem
{
    public Guid MessageGuid { get; init; }
    public string Subject { get; init; } = "";
    public int MessageTypeId { get; init; }
    public int SeverityId { get; init; }
    public string? BodyMarkdown { get; init; }
    public string? ActionUrl { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? ReadAtUtc { get; init; }
}
/// <summary>
/// Notification state.
///
/// Server-backed items are the durable bell inbox: RefreshAsync
/// pulls them from the inbox endpoint; MarkAsRead /
/// MarkAllAsRead update the item optimistically and write through to the
/// server. The in-memory <see cref="AddNotification"/> path stays for
/// client-side UX confirmations (e.g. "Copied to clipboard").
/// </summary>
public class NotificationService
{
    /// <summary>
    /// Null means no server; the service then only holds client-side items and never writes
    /// through.
    /// </summary>
    private readonly INotificationApi? _api;
    private readonly List<Notification> _serverItems = new();
    private readonly List<Notification> _localItems = new();
    /// <summary>
    /// Guards both lists; events are raised after the lock is released so handlers can call back in
    /// without deadlocking.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Server severity ids mapped in MapSeverity; any other id shows as Info.
    /// </summary>
    private const int SeverityInfo = 8100;
    private const int SeverityWarning = 8101;
    private const int SeverityError = 8102;
    private const int SeverityCritical = 8103;
    /// <summary>
    /// Raised when the notification state changes.
    /// </summary>
    public event Action? OnChange;
    public NotificationService()
        : this(null)
    {
    }
    public NotificationService(INotificationApi? api)
    {
        _api = api;
    }
    /// <summary>
    /// Gets the notifications.
    /// </summary>
    /// <returns>The notifications.</returns>
    public IReadOnlyList<Notification> GetNotifications()
    {
        lock (_gate)
        {
            // Returns a snapshot copy, newest first across both lists, so callers can enumerate it
            // while the lists change.
            return _serverItems
                .Concat(_localItems)
                .OrderByDescending(n => n.Timestamp)
                .ToList()
                .AsReadOnly();
        }
    }
    /// <summary>
    /// Gets the unread count.
    /// </summary>
    public int UnreadCount
    {
        get
        {
            lock (_gate)
            {
                return _serverItems.Count(n => !n.IsRead) + _localItems.Count(n => !n.IsRead);
            }
        }
    }
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Without an API the service degrades to showing only client-side
        // messages; this keeps the method safe to call from
        // Client-side bootstrap paths.
        if (_api == null) { return; }
        IReadOnlyList<NotificationApiItem> serverRows;
        try
        {
            // Pulls at most 100 rows, read and unread, so older server items beyond that drop out
            // of the bell on refresh.
            serverRows = await _api.GetInboxAsync(unreadOnly: false, take: 100, ct: ct);
        }
        catch
        {
            // Retain any prior state — a transient outage shouldn't blank
            // the bell. The caller can retry on the next refresh tick.
            return;
        }
        lock (_gate)
        {
            // Replaces server items wholesale, so read flags set locally are overwritten by the
            // server's state; local items are untouched.
            _serverItems.Clear();
            foreach (var row in serverRows)
            {
                _serverItems.Add(Map(row));
            }
        }
        NotifyStateChanged();
    }
    /// <summary>
    /// Marks as read.
    /// </summary>
    /// <param name="id">The id.</param>
    public void MarkAsRead(Guid id)
    {
        bool changed;
        bool serverBacked;
        lock (_gate)
        {
            // Server items take precedence when the same id exists in both lists.
            var serverItem = _serverItems.FirstOrDefault(n => n.Id == id);
            var localItem = _localItems.FirstOrDefault(n => n.Id == id);
            serverBacked = serverItem != null;
            var item = serverItem ?? localItem;
            changed = item != null && !item.IsRead;
            if (item != null)
            {
                item.IsRead = true;
            }
        }
        // Already read or unknown ids neither write through nor raise OnChange.
        if (!changed) { return; }
        if (serverBacked && _api != null)
        {
            // Fire-and-forget write-through; the UI has already updated.
            _ = SafeMarkReadAsync(id);
        }
        NotifyStateChanged();
    }
    /// <summary>
    /// Marks as all read.
    /// </summary>
    public void MarkAllAsRead()
    {
        List<Guid> serverIds;
        lock (_gate)
        {
            // Ids are collected before flags are set, so only items that were unread get a server
            // call.
            serverIds = _serverItems.Where(n => !n.IsRead).Select(n => n.Id).ToList();
            foreach (var n in _serverItems) { n.IsRead = true; }
            foreach (var n in _localItems) { n.IsRead = true; }
        }
        if (_api != null)
        {
            foreach (var id in serverIds)
            {
                // One call per id, not awaited; failures are swallowed in SafeMarkReadAsync.
                _ = SafeMarkReadAsync(id);
            }
        }
        NotifyStateChanged();
    }
    /// <summary>
    /// Clears this instance.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Clears only memory; server items come back on the next refresh.
            _serverItems.Clear();
            _localItems.Clear();
        }
        NotifyStateChanged();
    }
    /// <summary>
    /// Adds the notification.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="type">The NotificationType.</param>
    public void AddNotification(string message, NotificationType type = NotificationType.Info)
    {
        lock (_gate)
        {
            // Inserted at the front, though GetNotifications sorts by timestamp anyway.
            _localItems.Insert(0, new Notification
            {
                Id = Guid.NewGuid(),
                Message = message,
                Type = type,
                Timestamp = DateTime.UtcNow,
                IsRead = false
            });
        }
        NotifyStateChanged();
    }
    private async Task SafeMarkReadAsync(Guid id)
    {
        try
        {
            // The null-forgiving operator relies on callers checking _api first.
            await _api!.MarkReadAsync(id);
        }
        catch
        {
            // Optimistic update already landed; if the write-through
            // fails the next refresh re-pulls the server's read state.
        }
    }
    private static Notification Map(NotificationApiItem row) => new()
    {
        Id = row.MessageGuid,
        // Wire shape splits Subject from BodyMarkdown; the bell has a single
        // line of text, so we show body when it carries the real content
        // and fall back to Subject.
        Message = string.IsNullOrWhiteSpace(row.BodyMarkdown)
            ? row.Subject
            : row.BodyMarkdown,
        Type = MapSeverity(row.SeverityId),
        Timestamp = row.CreatedAtUtc,
        IsRead = row.ReadAtUtc.HasValue,
    };
    /// <summary>
    /// Critical has no separate display type and shows as Error.
    /// </summary>
    private static NotificationType MapSeverity(int severityId) => severityId switch
    {
        SeverityInfo => NotificationType.Info,
        SeverityWarning => NotificationType.Warning,
        SeverityError => NotificationType.Error,
        SeverityCritical => NotificationType.Error,
        _ => NotificationType.Info,
    };
    /// <summary>
    /// Raised on the calling thread, outside the lock; handlers must marshal to the UI themselves.
    /// </summary>
    private void NotifyStateChanged() => OnChange?.Invoke();
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace prineVio.Core.Services;

/// <summary>
/// Notification inbox + acknowledge surface. Calls go through the bundled
/// ctc_net_handlerAPI's /rest envelope with method="notifications", action="inbox"
/// or action="message_read".
/// </summary>
public interface INotificationApi
{
    /// <summary>
    /// Pull the server-side inbox for the bearer token's user. Server already restricts
    /// to notifications tagged with the calling user (<c>recipient</c> on the envelope
    /// payload) or serial_fk=1 (no user context). Items already marked read are omitted
    /// unless <paramref name="unreadOnly"/> is false.
    /// </summary>
    Task<IReadOnlyList<NotificationApiItem>> GetInboxAsync(bool unreadOnly = false, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Acknowledge a single notification. Server scopes to the calling user — users cannot
    /// ack each other's inbox. Returns true if the row was flipped (false if already read
    /// or not owned by the caller).
    /// </summary>
    Task<bool> MarkReadAsync(Guid messageGuid, CancellationToken ct = default);
}

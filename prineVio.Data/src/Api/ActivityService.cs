using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Enums;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// The merged activity stream: each asked-for feed (audit log, recorded activity, the change log
/// of applied change requests, resource logs) is read over-fetched to
/// <see cref="ActivityStreamMerger.PerSourceTake"/> rows, then merged into one page. A feed that
/// cannot be read lands in the page's Unreadable list.
/// </summary>
public class ActivityService : IActivityService
{
    /// <summary>The event source the change-request service stamps on its change-log events.</summary>
    private const string ChangeSource = "ChangeRequest";

    private readonly ApiQueryClient _client;
    private readonly IAfLogger<ActivityService> _logger;

    public ActivityService(ApiQueryClient client, IAfLogger<ActivityService> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<ActivityStreamPage> GetActivityAsync(
        IReadOnlyCollection<ActivitySource> sources, DateTime? fromUtc = null, DateTime? toUtc = null,
        int skip = 0, int take = 50, CancellationToken ct = default)
    {
        // With no feeds asked for, the empty page comes back and no feed is read.
        if (sources.Count == 0) return ActivityStreamPage.Empty;
        // Every feed is read from its start and the page window is cut only after merging, so each
        // feed is asked for enough rows to cover skip plus take.
        var perSource = ActivityStreamMerger.PerSourceTake(skip, take);
        // Distinct reads a feed listed twice only once. The reads run together; ReadAsync turns
        // the caught read failures into an Unreadable result, so such a failure does not fail the
        // whole page.
        var parts = await Task.WhenAll(sources.Distinct().Select(s => ReadAsync(s, fromUtc, toUtc, perSource, ct)));
        return ActivityStreamMerger.Merge(parts, skip, take);
    }

    private async Task<ActivitySourceResult> ReadAsync(ActivitySource source, DateTime? fromUtc, DateTime? toUtc, int take, CancellationToken ct)
    {
        // The change feed is given only a lower bound by the API; toUtc is applied to its rows
        // here. Log rows take their timestamp's ticks as their id.
        try
        {
            // One row more than asked tells whether the feed holds rows past the window.
            var rows = source switch
            {
                ActivitySource.Audit => await ReadAuditAsync(fromUtc, toUtc, take + 1, ct),
                ActivitySource.Activity => (await _client.GetActivityEventsAsync(fromUtc, toUtc, take + 1, ct))
                    .Select(a => new ActivityRow(source, a.ActivityEventId, a.CreatedAtUtc, a.Title, a.EventType, Scope: a.EntityType)).ToList(),
                ActivitySource.Change => (await _client.GetEventsAsync(source: ChangeSource, since: fromUtc, limit: take + 1, ct: ct,
                        throwOnFailure: true, includeResourceName: true))
                    .Where(e => toUtc is null || e.CreatedAtUtc <= toUtc)
                    .Select(e => new ActivityRow(source, e.EventId, e.CreatedAtUtc, e.Title ?? "", e.Category, ChangeSource, e.ResourceName,
                        ResourceId: e.ResourceId ?? 0)).ToList(),
                _ => (await _client.GetLogsAsync(null, null, fromUtc, toUtc, 0, take + 1, ct, throwOnFailure: true))
                    .Select(l => new ActivityRow(source, l.TimestampUtc.Ticks, l.TimestampUtc, l.Body ?? "", l.ScopeName, l.Source, l.ResourceName,
                        OTelSeverityNumbers.ToLevel(l.SeverityNumber), l.ResourceId ?? 0)).ToList(),
            };
            // Newest first before cutting, so the rows kept are the newest and any extra row is
            // the oldest.
            rows = rows.OrderByDescending(r => r.WhenUtc).ToList();
            // The flag is true only when the extra row came back.
            return new ActivitySourceResult(source, rows.Take(take).ToList(), rows.Count > take);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException or TaskCanceledException
                                   && !ct.IsCancellationRequested)
        {
            // The filter applies only while the caller's token is not cancelled, so a caller's
            // cancellation propagates. A TaskCanceledException without it, such as an HttpClient
            // timeout, counts as a failed read.
            _logger.LogWarning(ex, "The {Source} activity feed could not be read", source);
            return ActivitySourceResult.Unreadable(source);
        }
    }

    private async Task<List<ActivityRow>> ReadAuditAsync(DateTime? fromUtc, DateTime? toUtc, int take, CancellationToken ct)
    {
        // A null page becomes an InvalidDataException, which ReadAsync reports as Unreadable.
        var page = await _client.ListAuditAsync(null, null, fromUtc, toUtc, 0, take, ct, throwOnFailure: true)
            ?? throw new InvalidDataException("The audit log came back empty.");
        return page.Items.Select(a => new ActivityRow(ActivitySource.Audit, a.AuditLogId, a.OccurredAtUtc,
            a.Summary ?? a.Action, a.Action, a.ActorName, a.EntityType)).ToList();
    }
}

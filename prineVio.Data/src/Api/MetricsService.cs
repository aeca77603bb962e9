/*
 * Serves metric time series for a resource by draining paged raw or hourly reads from the API
 * client and folding them into buckets, and forwards sample batches for bulk upsert. Reference
 * data must be loaded before any metric type name is looked up, so the public reads call
 * EnsureLoadedAsync first. The whole-resource read asks the client which metric types the resource
 * has, then reads each distinct type concurrently and sorts the results by type name.
 * ReadSeriesPointsAsync picks the source by bucket width: none or non-positive gives raw points,
 * under an hour folds raw samples, and an hour or more folds hourly rows.
 */
using Alvavan.Shared.Logging;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using prineVio.Contracts;

namespace prineVio.Data.Api;

public class MetricsService : IMetricsService
{
    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly IAfLogger<MetricsService> _logger;

    public MetricsService(ApiQueryClient client, ReferenceDataCache refCache, IAfLogger<MetricsService> logger)
    {
        _client = client;
        _refCache = refCache;
        _logger = logger;
    }

    public async Task<List<WebMetricSeries>> GetMetricsForResourceAsync(
        Guid resourceGuid,
        DateTime? from = null,
        DateTime? to = null,
        int? bucketSeconds = null,
        CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // With no series listed there are no type ids to read, so the empty list returns before
        // any point reads.
        var series = await _client.GetMetricSeriesAsync(resourceGuid, ct);
        if (series.Count == 0)
            return [];

        return await GetMetricsForResourceAsync(
            resourceGuid,
            metricTypeIds: series.Select(p => p.MetricTypeId).ToList(),
            from,
            to,
            bucketSeconds,
            ct);
    }

    public async Task<List<WebMetricSeries>> GetMetricsForResourceAsync(
        Guid resourceGuid,
        IReadOnlyCollection<int> metricTypeIds,
        DateTime? from = null,
        DateTime? to = null,
        int? bucketSeconds = null,
        CancellationToken ct = default)
    {
        if (metricTypeIds.Count == 0)
            return [];

        await _refCache.EnsureLoadedAsync(ct);

        // One metric type's series must not wait on the slowest of the others —
        // every type is its own pair of reads, all in flight at once.
        var loading = metricTypeIds.Distinct().Select(async metricTypeId => new WebMetricSeries
        {
            MetricTypeId = metricTypeId,
            MetricTypeName = _refCache.GetMetricTypeName(metricTypeId),
            DataPoints = await ReadSeriesPointsAsync(resourceGuid, metricTypeId, from, to, bucketSeconds, ct)
        });

        var results = await Task.WhenAll(loading);
        // WhenAll keeps the order of the distinct ids, so sorting by name gives callers a stable
        // order that does not depend on the id sequence.
        return results.OrderBy(s => s.MetricTypeName).ToList();
    }

    // Open upper end for "everything since X" reads.
    private static readonly DateTime NoUpperBoundUtc =
        new(9999, 12, 31, 23, 59, 59, 997, DateTimeKind.Utc);

    // Ceiling for one bounded drain — comfortably beyond any real range at any granularity
    // the UI exposes; hitting it means an unbounded window (the "all" tier), warned on below.
    private const int RawDrainCeiling = 500000;
    /// <summary>
    /// With 10000 rows per page, the 500000 ceiling allows 50 full pages: after the fiftieth the
    /// offset reaches 500000, and the drain stops and reports truncation.
    /// </summary>
    private const int RawPageSize = 10000;

    private async Task<List<ApiMetricDto>> DrainRawSeriesAsync(
        Guid resourceGuid,
        int metricTypeId,
        DateTime from,
        DateTime to,
        CancellationToken ct)
    {
        // The logged warning and the recorded failure both come from this callback, which
        // PagedReads invokes only when the ceiling, rather than a short page, ends the drain.
        return await PagedReads.DrainAsync(
            offset => _client.GetMetricsRawAsync(resourceGuid, metricTypeId, from, to, offset, RawPageSize, ct),
            RawPageSize,
            RawDrainCeiling,
            () =>
            {
                _logger.LogWarning("Raw metric series for {ResourceGuid} type {MetricTypeId} exceeded {Ceiling} points; truncated — use a coarser granularity for a range this dense.", resourceGuid, metricTypeId, RawDrainCeiling);
                ApiCallStatus.RecordFailure("Metric series too large to load in full");
            });
    }

    private async Task<List<ApiMetricHourlyDto>> DrainHourlySeriesAsync(
        Guid resourceGuid,
        int metricTypeId,
        DateTime from,
        DateTime to,
        CancellationToken ct)
    {
        return await PagedReads.DrainAsync(
            offset => _client.GetMetricsHourlyAsync(resourceGuid, metricTypeId, from, to, offset, RawPageSize, ct),
            RawPageSize,
            RawDrainCeiling,
            () =>
            {
                _logger.LogWarning("Hour-tier series for {ResourceGuid} type {MetricTypeId} exceeded {Ceiling} rows; truncated.", resourceGuid, metricTypeId, RawDrainCeiling);
                ApiCallStatus.RecordFailure("Metric series too large to load in full");
            });
    }

    private async Task<List<WebMetricPoint>> ReadSeriesPointsAsync(
        Guid resourceGuid,
        int metricTypeId,
        DateTime? from,
        DateTime? to,
        int? bucketSeconds,
        CancellationToken ct)
    {
        // Missing bounds widen to the whole representable range, so a null from and to read
        // everything the server holds for the type.
        var fromUtc = from ?? DateTime.MinValue;
        var toUtc = to ?? NoUpperBoundUtc;

        // A non-positive bucketSeconds folds into the raw path below — a zero-width bucket
        // has no buckets to fold into at all. A width at or past the hour tier's own width
        // reads that tier instead of raw — far fewer rows (one per resource/type/hour) for
        // a year-scale window that would otherwise refuse to load in full.
        if (bucketSeconds is null or < 1)
        {
            var raw = await DrainRawSeriesAsync(resourceGuid, metricTypeId, fromUtc, toUtc, ct);
            // Raw points are sorted by timestamp before mapping, and each sample becomes one point
            // with no folding.
            return raw.OrderBy(p => p.TimestampUtc)
                .Select(p => new WebMetricPoint { TimestampUtc = p.TimestampUtc, Value = p.Value })
                .ToList();
        }

        if (bucketSeconds.Value >= 3600)
        {
            var hourly = await DrainHourlySeriesAsync(resourceGuid, metricTypeId, fromUtc, toUtc, ct);
            // Truncating to the hour aligns bucket edges with the hourly rows; for example a from
            // of 10:37:12 becomes 10:00:00, and with bucketSeconds 7200 each bucket then covers
            // two whole hour rows.
            var hourFromUtc = new DateTime(fromUtc.Year, fromUtc.Month, fromUtc.Day, fromUtc.Hour, 0, 0, DateTimeKind.Utc);
            return MetricTierFolder.Fold(
                hourly.Select(h => new MetricTierRow(h.HourUtc, h.LastValue, h.MinValue, h.MaxValue, h.SumValue, h.SampleCount)),
                hourFromUtc, bucketSeconds.Value);
        }

        // Widths from 1 to 3599 seconds fold raw samples using the exact from as the origin; for
        // example 300 gives five-minute buckets.
        var page = await DrainRawSeriesAsync(resourceGuid, metricTypeId, fromUtc, toUtc, ct);
        return MetricTierFolder.Fold(
            page.Select(p => MetricTierRow.FromRawSample(p.TimestampUtc, p.Value)),
            fromUtc, bucketSeconds.Value);
    }

    public async Task<ResourceMetricSeries> GetSeriesAsync(
        Guid resourceGuid,
        string resourceName,
        int metricTypeId,
        DateTime from,
        DateTime to,
        int? bucketSeconds = null,
        CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);

        // The non-nullable from and to convert to the nullable parameters, so this path never uses
        // the open-ended defaults.
        var points = await ReadSeriesPointsAsync(resourceGuid, metricTypeId, from, to, bucketSeconds, ct);

        return new ResourceMetricSeries
        {
            ResourceGuid = resourceGuid,
            ResourceName = resourceName,
            MetricTypeId = metricTypeId,
            MetricTypeName = _refCache.GetMetricTypeName(metricTypeId),
            DataPoints = points
        };
    }

    public async Task<int> BulkInsertSamplesAsync(IReadOnlyList<MetricSamplePoint> samples, CancellationToken ct = default)
    {
        // An empty batch returns 0 without a client call.
        if (samples.Count == 0)
            return 0;

        var wire = samples.Select(s => new ApiMetricDto
        {
            ResourceGuid = s.ResourceGuid,
            MetricTypeId = s.MetricTypeId,
            TimestampUtc = s.TimestampUtc,
            Value = s.Value
        }).ToList();

        // The result is the count that the client's bulk upsert returns.
        return await _client.BulkUpsertMetricsAsync(wire, 5000, ct);
    }
}

/*
 * Reads metric series for a resource and writes samples back in batches. The two
 * GetMetricsForResourceAsync overloads differ only in an explicit set of metric type ids. The time
 * range and bucket width are optional for both.
 */
using prineVio.Core.Models;
using prineVio.Contracts;

namespace prineVio.Core.Interfaces;

public interface IMetricsService
{
    Task<List<WebMetricSeries>?> GetMetricsForResourceAsync(
        Guid resourceGuid,
        DateTime? from = null,
        DateTime? to = null,
        int? bucketSeconds = null,
        CancellationToken ct = default);

    /// <summary>
    /// Pass metricTypeIds to narrow the read. The overload above takes no such set.
    /// </summary>
    Task<List<WebMetricSeries>?> GetMetricsForResourceAsync(
        Guid resourceGuid,
        IReadOnlyCollection<int> metricTypeIds,
        DateTime? from = null,
        DateTime? to = null,
        int? bucketSeconds = null,
        CancellationToken ct = default);

    /// <summary>
    /// Reads one metric over a time range that is required here. resourceName travels alongside the
    /// GUID.
    /// </summary>
    Task<ResourceMetricSeries?> GetSeriesAsync(
        Guid resourceGuid,
        string resourceName,
        int metricTypeId,
        DateTime from,
        DateTime to,
        int? bucketSeconds = null,
        CancellationToken ct = default);

    /// <summary>Batch write metric samples to the backend.</summary>
    Task<int> BulkInsertSamplesAsync(IReadOnlyList<MetricSamplePoint> samples, CancellationToken ct = default);
}

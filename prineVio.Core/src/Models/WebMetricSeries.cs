using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// A single metric data point for the web dashboard, including service-side
/// aggregate metadata (min/max/sum/count of the raw samples falling into the
/// bucket) so summary statistics stay backed by real data even when the visible
/// line series is downsampled for plotting.
/// </summary>
/// <remarks>
/// These aggregate fields are meaningful only for a displayed bucket.
/// </remarks>
public class WebMetricPoint
{
    /// <summary>When this measurement was taken (UTC).</summary>
    public DateTime TimestampUtc { get; set; }

    /// <summary>The value recorded at this point (a bucket average when binned).</summary>
    public decimal Value { get; set; }

    /// <summary>Minimum raw sample in the bucket, or null when this point is the raw
    /// measurement itself.</summary>
    public decimal? BucketMin { get; set; }

    /// <summary>Maximum raw sample in the bucket, or null when unbinned (see <see cref="BucketMin"/>).</summary>
    public decimal? BucketMax { get; set; }

    /// <summary>Number of raw samples aggregated into this point (0 for a single raw point).</summary>
    public long BucketSampleCount { get; set; }

    /// <summary>Sum of raw samples in the bucket; null when unbinned, like <see cref="BucketMin"/>.</summary>
    public decimal? BucketSum { get; set; }
}

/// <summary>
/// A time series of metric data points for a web dashboard chart.
/// </summary>
public class WebMetricSeries
{
    /// <summary>Reference Id of the metric type.</summary>
    public int MetricTypeId { get; set; }

    /// <summary>Human-readable name of the metric type.</summary>
    [StringLength(300)]
    public string MetricTypeName { get; set; } = "";

    /// <summary>Ordered list of data points for charting.</summary>
    public List<WebMetricPoint> DataPoints { get; set; } = [];

    /// <summary>Most recent value (last data point).</summary>
    public decimal? LatestValue => DataPoints.Count > 0 ? DataPoints[^1].Value : null;
}

/// <summary>
/// A metric series keyed by resource GUID for multi-resource chart comparison.
/// </summary>
public class ResourceMetricSeries
{
    /// <summary>GUID of the resource this series belongs to.</summary>
    public Guid ResourceGuid { get; set; }

    /// <summary>Human-readable name of the resource for the chart legend.</summary>
    [StringLength(500)]
    public string ResourceName { get; set; } = "";

    /// <summary>Reference Id of the metric type.</summary>
    public int MetricTypeId { get; set; }

    /// <summary>Human-readable name of the metric type.</summary>
    [StringLength(300)]
    public string MetricTypeName { get; set; } = "";

    /// <summary>Ordered list of data points for charting.</summary>
    public List<WebMetricPoint> DataPoints { get; set; } = [];

    /// <summary>Most recent value (last data point).</summary>
    public decimal? LatestValue => DataPoints.Count > 0 ? DataPoints[^1].Value : null;

    /// <summary>
    /// Minimum value across the returned data points, using real per-bucket
    /// raw-sample minimums when the service binned the series. Null when no
    /// points were returned.
    /// </summary>
    public decimal? MinValue =>
        DataPoints.Count > 0 ? DataPoints.Min(p => p.BucketMin ?? p.Value) : null;

    /// <summary>
    /// Maximum value across the returned data points, using real per-bucket
    /// raw-sample maximums when the service binned the series. Null when no
    /// points were returned.
    /// </summary>
    public decimal? MaxValue =>
        DataPoints.Count > 0 ? DataPoints.Max(p => p.BucketMax ?? p.Value) : null;
}

/// <summary>
/// One plotted point of a metric chart: a timestamp, an optional value (null for a gap),
/// and the optional low and high ends of the bucket it stands for.
/// </summary>
/// <param name="TimestampUtc">When the point is plotted (UTC).</param>
/// <param name="Value">The plotted value, or <see langword="null"/> for a gap.</param>
/// <param name="Min">Low end of the bucket, or <see langword="null"/>.</param>
/// <param name="Max">High end of the bucket, or <see langword="null"/>.</param>
public readonly record struct MetricPlotPoint(
    DateTime TimestampUtc,
    decimal? Value,
    decimal? Min,
    decimal? Max);

/*
 * Pins four metric helpers: choosing a bucket size for a time range, folding stored rows into
 * buckets, turning buckets into plot points, and formatting values with units. The fold test feeds
 * raw samples and one pre-aggregated row out of order into 300-second buckets anchored at T0. Its
 * output then goes straight into the plotter, so the gap and bridge assertions depend on the
 * folded timestamps. Resolve and the bucket functions take the window length, not start and end
 * times.
 */
using prineVio.Core.Models;
using prineVio.Core.Utility;

namespace prineVio.Core.Tests;

public class MetricTests
{
    /// <summary>
    /// Midnight UTC, so 300-second buckets fall on whole five-minute marks from here.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Granularity_falls_back_to_an_hour_on_long_windows_and_caps_the_bucket_count()
    {
        var oneMinute = MetricGranularities.ByKey("1M");
        // One-minute granularity is kept for 7 days but falls back to an hour at 8; Auto over 3
        // days also lands on an hour.
        Assert.Equal(MetricGranularities.OneHour, MetricGranularities.Resolve(oneMinute, TimeSpan.FromDays(8)));
        Assert.Equal(oneMinute, MetricGranularities.Resolve(oneMinute, TimeSpan.FromDays(7)));
        Assert.Equal(MetricGranularities.OneHour, MetricGranularities.Resolve(MetricGranularities.Auto, TimeSpan.FromDays(3)));
        Assert.Equal(MetricGranularities.Auto, MetricGranularities.ByKey("nonsense"));
        // On a 30-day window no sub-hour choice is offered.
        Assert.DoesNotContain(MetricGranularities.VisibleFor(TimeSpan.FromDays(30), MetricGranularities.OneHour), MetricGranularities.IsSubHour);

        // 30 days of hours is 720 buckets, widened to 2 hours to stay under 500.
        Assert.Equal(7200, MetricGranularities.BucketSecondsFor(TimeSpan.FromDays(30), MetricGranularities.OneHour));
        // 30 days is 2,592,000 seconds; at 7,200 seconds per bucket that gives 360 buckets.
        Assert.Equal(360, MetricGranularities.BucketsFor(TimeSpan.FromDays(30), MetricGranularities.OneHour));
        Assert.Equal(60, MetricGranularities.BucketSecondsFor(TimeSpan.FromMinutes(15), MetricGranularities.Auto));
    }

    [Fact]
    public void Tiers_fold_into_anchored_buckets_and_the_plotter_breaks_lines_at_gaps()
    {
        // Samples at +1 and +4 minutes share the T0 bucket. The row at -1 minute keeps its own
        // min, max and sum in the -5 bucket. The +5 and +30 samples each get a bucket of their
        // own.
        var points = MetricTierFolder.Fold(
        [
            MetricTierRow.FromRawSample(T0.AddMinutes(1), 10),
            MetricTierRow.FromRawSample(T0.AddMinutes(4), 20),
            new MetricTierRow(T0.AddMinutes(-1), 5, 1, 9, 15, 3),
            MetricTierRow.FromRawSample(T0.AddMinutes(5), 7),
            MetricTierRow.FromRawSample(T0.AddMinutes(30), 1),
        ], T0, 300);

        // Output is in time order whatever the input order was, and each timestamp is its bucket's
        // start.
        Assert.Equal([T0.AddMinutes(-5), T0, T0.AddMinutes(5), T0.AddMinutes(30)], points.Select(p => p.TimestampUtc));
        Assert.Equal((5m, 1m, 9m, 15m), (points[0].Value, points[0].BucketMin, points[0].BucketMax, points[0].BucketSum));
        // The bucket value is the mean of 10 and 20; min and max come from the samples.
        Assert.Equal((15m, 10m, 20m), (points[1].Value, points[1].BucketMin, points[1].BucketMax));

        Assert.Equal(MetricAggregation.Sum, MetricSeriesPlotter.ParseAggregation("sum"));
        // Sum mode plots each bucket's sum, so the T0 bucket shows 10 + 20 = 30.
        var plotted = MetricSeriesPlotter.ToConnectedPoints(points, MetricAggregation.Sum, 300, T0.AddHours(-1), T0.AddHours(1));
        // The 25-minute hole is wider than 2.5 times the usual 5 minutes, so a null breaks the line
        // one bucket after the point before it.
        Assert.Equal(5, plotted.Count);
        // From +5 to +30 is 25 minutes, more than 2.5 × 5 = 12.5, so a null point goes in at +5 +
        // 5 = +10. That gives -5, 0, +5, the break and +30, five points in all.
        Assert.Equal(new MetricPlotPoint(T0.AddMinutes(10), null, null, null), plotted[3]);
        Assert.Equal(30m, plotted[1].Value);
        // The bridge keeps only the points on either side of each break, so a dashed line can join
        // them.
        var bridge = MetricSeriesPlotter.ToGapBridges(plotted);
        Assert.Equal([T0.AddMinutes(5), T0.AddMinutes(30)], bridge.Select(p => p.TimestampUtc));
        Assert.Empty(MetricSeriesPlotter.ToConnectedPoints([], MetricAggregation.Avg, 60, T0, T0));
    }

    [Fact]
    public void Values_are_scaled_into_readable_units()
    {
        // 1,572,864 KB ÷ 1024 ÷ 1024 = 1.5 GB, shown with one decimal.
        Assert.Equal("1.5 GB", MetricValueFormat.Format(1_572_864m, "KB").Combined);
        Assert.Equal("9,000 KB", MetricValueFormat.Format(9_000m, "KB").Combined);
        // 120,000 ms is 2 minutes; counts scale by a thousand to "K".
        Assert.Equal("2.0 min", MetricValueFormat.Format(120_000d, "ms").Combined);
        Assert.Equal("12.5K", MetricValueFormat.Format(12_500m, "count").Combined);
        // An unknown unit is added as a plain suffix, and a null unit leaves only the number.
        Assert.Equal("3 widgets", MetricValueFormat.Format(3m, "widgets").Combined);
        Assert.Equal("2.5", MetricValueFormat.Format(2.5m, null!).Combined);
    }
}

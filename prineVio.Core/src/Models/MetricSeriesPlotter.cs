/*
 * Turns bucketed metric points into a plot series where unusually long time gaps break the line
 * with a value-less marker point, then builds short bridge segments across those breaks.
 * ToConnectedPoints sorts points by time, picks each plotted value by aggregation, estimates the
 * expected spacing from the median gap, and inserts a null point after any gap wider than
 * GapFactor times that spacing. ToGapBridges takes that output as its input.
 */
namespace prineVio.Core.Models;

public static class MetricSeriesPlotter
{
    public const double GapFactor = 2.5;

    public static MetricAggregation ParseAggregation(string method) => method switch
    {
        "sum" => MetricAggregation.Sum,
        "max" => MetricAggregation.Max,
        _ => MetricAggregation.Avg
    };

    public static List<MetricPlotPoint> ToConnectedPoints(
        IReadOnlyList<WebMetricPoint> points,
        MetricAggregation method,
        int serverBucketSeconds,
        DateTime from,
        DateTime to)
    {
        if (points.Count == 0)
        {
            return [];
        }

        var ordered = points.OrderBy(p => p.TimestampUtc).ToList();

        // When BucketSum is missing, Sum falls back to Value times the sample count. For example,
        // Value 2.5 over 4 samples plots 10.
        decimal PlotValue(WebMetricPoint p) => method switch
        {
            MetricAggregation.Sum => p.BucketSum ?? (p.BucketSampleCount > 0 ? p.Value * p.BucketSampleCount : p.Value),
            MetricAggregation.Max => p.BucketMax ?? p.Value,
            _ => p.Value
        };

        MetricPlotPoint ToPoint(WebMetricPoint p) => new(
            p.TimestampUtc,
            PlotValue(p),
            p.BucketMin,
            p.BucketMax);

        if (ordered.Count == 1)
        {
            return [ToPoint(ordered[0])];
        }

        var gaps = new List<long>(ordered.Count - 1);
        for (var i = 1; i < ordered.Count; i++)
        {
            gaps.Add((ordered[i].TimestampUtc - ordered[i - 1].TimestampUtc).Ticks);
        }

        gaps.Sort();
        // Uses the median of the sorted gaps, so a single outage does not inflate the expected
        // spacing. For example, gaps of 60, 60, 60 and 600 seconds give index 2, which is 60s.
        var expected = gaps[gaps.Count / 2];
        // The expected spacing never drops below the server bucket width, which is at least one
        // second. With 60s buckets the threshold is 150s, so the 600s gap gets a marker.
        var floor = TimeSpan.FromSeconds(Math.Max(1, serverBucketSeconds)).Ticks;
        var expectedSpan = TimeSpan.FromTicks(Math.Max(expected, floor));
        var gapThreshold = TimeSpan.FromTicks((long)(expectedSpan.Ticks * GapFactor));

        var result = new List<MetricPlotPoint>(ordered.Count + 4);
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i > 0)
            {
                var delta = ordered[i].TimestampUtc - ordered[i - 1].TimestampUtc;
                if (delta > gapThreshold)
                {
                    // The null marker sits one expected span after the previous point, clamped
                    // into the from–to window.
                    var gapAt = ordered[i - 1].TimestampUtc + expectedSpan;
                    if (gapAt > to)
                    {
                        gapAt = to;
                    }

                    if (gapAt < from)
                    {
                        gapAt = from;
                    }

                    result.Add(new MetricPlotPoint(gapAt, null, null, null));
                }
            }

            result.Add(ToPoint(ordered[i]));
        }

        return result;
    }

    public static List<MetricPlotPoint> ToGapBridges(IReadOnlyList<MetricPlotPoint> connected)
    {
        var bridges = new List<MetricPlotPoint>();
        // Skips the first and last entries, because a bridge needs neighbours on both sides. Only
        // a null marker with valued points on both sides qualifies.
        for (var i = 1; i < connected.Count - 1; i++)
        {
            if (connected[i].Value is not null)
            {
                continue;
            }

            if (connected[i - 1].Value is null)
            {
                continue;
            }

            if (connected[i + 1].Value is null)
            {
                continue;
            }

            // A null point between successive bridge pairs keeps separate bridges from being drawn
            // as one joined line.
            if (bridges.Count > 0)
            {
                bridges.Add(new MetricPlotPoint(connected[i].TimestampUtc, null, null, null));
            }

            bridges.Add(connected[i - 1] with { Min = null, Max = null });
            bridges.Add(connected[i + 1] with { Min = null, Max = null });
        }

        return bridges;
    }
}

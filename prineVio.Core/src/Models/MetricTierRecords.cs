namespace prineVio.Core.Models;

/// <summary>One sample (or pre-folded interval) in compact transit form: the
/// absolute timestamp plus the five folding components, nothing else. This is
/// the rehydration unit of DB history — we transit the raw columns, not
/// pre-divided averages (P46 F98), so the one division that produces an
/// average stays the point-materialization step.</summary>
public readonly record struct MetricTierRow(
    DateTime TimestampUtc,
    decimal Value,
    decimal MinValue,
    decimal MaxValue,
    decimal SumValue,
    long SampleCount)
{
    /// <summary>A raw sample's compact transit form (P46 F102): one raw sample
    /// IS a group of 1, so it folds through the same path as DB intervals.
    /// Min/Max/Sum are the raw value itself; the Sum over SampleCount = 1 is
    /// the identity back to the raw value.</summary>
    public static MetricTierRow FromRawSample(DateTime timestampUtc, decimal value)
        => new(timestampUtc, value, value, value, value, 1);
}

/// <summary>The shared tier-aware fold (P46 F56a): buckets pre-existing
/// intervals by absolute instant, recombining their components — min-of-min,
/// max-of-max, sum-of-sums, sample-count-sum — divided only at the end.
/// Every sample is counted once however a recent sample and a historical
/// interval meet (F90), and a bucket containing an interval reports
/// BucketMin/Max from the recombined value, not the oversampled mid-range
/// Value (F80). An empty bucket makes no sample: the honest no-data gap
/// survives the fold (F75, F79). Plain data in, plain data out — no service
/// or registry types, so the folding is unit-testable in isolation (F102).</summary>
public static class MetricTierFolder
{
    /// <summary>One fold bucket's running components.</summary>
    private sealed class Accumulator
    {
        public decimal MinValue;
        public decimal MaxValue;
        public decimal SumValue;
        public long SampleCount;

        /// <summary>
        /// The first row seeds the bucket, so min and max start from real values instead of zero.
        /// </summary>
        public Accumulator(MetricTierRow row)
        {
            MinValue = row.MinValue;
            MaxValue = row.MaxValue;
            SumValue = row.SumValue;
            SampleCount = row.SampleCount;
        }

        public void Add(MetricTierRow row)
        {
            if (row.MinValue < MinValue)
            {
                MinValue = row.MinValue;
            }

            if (row.MaxValue > MaxValue)
            {
                MaxValue = row.MaxValue;
            }

            SumValue += row.SumValue;
            SampleCount += row.SampleCount;
        }
    }

    /// <summary>Bucket index with floor semantics (F77): instants before the
    /// anchor floor into earlier buckets, not truncate toward zero toward it.</summary>
    private static long BucketIndex(DateTime instant, DateTime anchorUtc, TimeSpan width)
    {
        var offsetTicks = instant.Ticks - anchorUtc.Ticks;
        var index = offsetTicks / width.Ticks;
        // Integer division truncates toward zero; for a negative offset that is not an exact
        // multiple, stepping down one gives the floor. Example: offset -1 tick with a width of 10
        // ticks gives 0, corrected to -1.
        if (offsetTicks < 0 && index * width.Ticks != offsetTicks)
        {
            index--;
        }

        return index;
    }

    /// <summary>Folds rows into points on absolute bucket boundaries from
    /// <paramref name="anchorUtc"/> (F76): a bucket's instant is a function of
    /// the anchor and that bucket *number* alone — two windows anchored at the
    /// same instant align, or a boundary refresh shifts every marker's x on the
    /// graph. Output is chronological by construction.</summary>
    public static List<WebMetricPoint> Fold(IEnumerable<MetricTierRow> rows, DateTime anchorUtc, int bucketSeconds)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // A bucket width of zero or less is raised to one second, so the tick division never
        // divides by zero.
        var width = TimeSpan.FromSeconds(Math.Max(1, bucketSeconds));
        var buckets = new Dictionary<long, Accumulator>();
        foreach (var row in rows)
        {
            var index = BucketIndex(row.TimestampUtc, anchorUtc, width);
            if (buckets.TryGetValue(index, out var acc))
            {
                acc.Add(row);
            }
            else
            {
                buckets[index] = new Accumulator(row);
            }
        }

        var points = new List<WebMetricPoint>(buckets.Count);
        // Buckets are sorted by index because dictionary order does not follow time.
        foreach (var (index, acc) in buckets.OrderBy(kv => kv.Key))
        {
            if (acc.SampleCount <= 0)
            {
                // Defensive: no samples means no average; honest no-data drops.
                continue;
            }

            points.Add(new WebMetricPoint
            {
                TimestampUtc = anchorUtc + TimeSpan.FromTicks(index * width.Ticks),
                Value = acc.SumValue / acc.SampleCount,
                BucketMin = acc.MinValue,
                BucketMax = acc.MaxValue,
                BucketSampleCount = acc.SampleCount,
                BucketSum = acc.SumValue
            });
        }

        return points;
    }
}

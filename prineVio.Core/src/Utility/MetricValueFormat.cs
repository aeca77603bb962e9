/*
 * Turns a decimal or double metric value and its unit label into a display value and a possibly
 * rescaled unit, picking the branch by exact, case-sensitive match on the unit string. Each branch
 * tests thresholds from largest to smallest on the absolute value, so -2,048 MB becomes "-2.0 GB",
 * and N formats follow the current culture.
 */
namespace prineVio.Core.Utility;

/// <summary>
/// Centralized metric value formatting — auto-scales units for readability.
/// </summary>
public static class MetricValueFormat
{
    public readonly record struct FormattedMetricValue(string Value, string Unit)
    {
        /// <summary>Combined string for table cells — e.g. "203 MB" or "1.9 GB".</summary>
        public string Combined => string.IsNullOrEmpty(Unit) ? Value : $"{Value} {Unit}";
        public override string ToString() => Combined;
    }

    public static FormattedMetricValue Format(decimal value, string unit)
    {
        if (unit == "KB")
        {
            if (Math.Abs(value) >= 1_048_576) return new($"{value / 1_048_576:N1}", "GB");
            // MB starts at 10,240 KB rather than 1,024, so 5,000 KB stays "5,000 KB" while 20,480
            // KB becomes "20.0 MB".
            if (Math.Abs(value) >= 10_240)    return new($"{value / 1_024:N1}", "MB");
            return new($"{value:N0}", "KB");
        }

        if (unit == "bytes")
        {
            if (Math.Abs(value) >= 1_073_741_824) return new($"{value / 1_073_741_824:N1}", "GB");
            if (Math.Abs(value) >= 1_048_576)     return new($"{value / 1_048_576:N1}", "MB");
            if (Math.Abs(value) >= 1_024)          return new($"{value / 1_024:N1}", "KB");
            return new($"{value:N0}", "B");
        }

        if (unit == "MB")
        {
            if (Math.Abs(value) >= 1_024) return new($"{value / 1_024:N1}", "GB");
            return new($"{value:N1}", "MB");
        }

        if (unit == "%")
            return new($"{value:N1}", "%");

        if (unit == "ms")
        {
            if (Math.Abs(value) >= 60_000) return new($"{value / 60_000:N1}", "min");
            if (Math.Abs(value) >= 1_000)  return new($"{value / 1_000:N1}", "s");
            return new($"{value:N1}", "ms");
        }

        if (unit == "seconds")
            return new($"{value:N0}", "s");

        if (unit == "count/sec")
        {
            // The K or M suffix goes into Value, so 1,500,000 count/sec yields "1.5M" and "/s",
            // combined as "1.5M /s".
            if (Math.Abs(value) >= 1_000_000) return new($"{value / 1_000_000:N1}M", "/s");
            if (Math.Abs(value) >= 1_000)     return new($"{value / 1_000:N1}K", "/s");
            return new($"{value:N0}", "/s");
        }

        if (unit == "count")
        {
            if (Math.Abs(value) >= 1_000_000) return new($"{value / 1_000_000:N1}M", "");
            // K begins at 10,000 here, so 9,999 prints as "9,999" and 15,000 as "15.0K".
            if (Math.Abs(value) >= 10_000)    return new($"{value / 1_000:N1}K", "");
            return new($"{value:N0}", "");
        }

        // Fallback — preserve unit as-is
        string fallbackValue = value == Math.Truncate(value) ? $"{value:N0}" : $"{value:N1}";
        // A null unit matches no branch, reaches this fallback and comes out as an empty unit.
        return new(fallbackValue, unit ?? "");
    }

    /// <summary>
    /// The cast to decimal throws OverflowException for NaN, infinity or magnitudes beyond
    /// decimal's range.
    /// </summary>
    public static FormattedMetricValue Format(double value, string unit)
        => Format((decimal)value, unit);
}

using System.Globalization;

namespace prineVio.Collector.Core;

/// <summary>
/// Converts query-returned values (already driver-typed: long, double, decimal,
/// …) to <c>double</c> for MetricValue. Without this, a numeric first column
/// silently lost to string-valued columns and the metric bulk was skipped.
/// </summary>
internal static class NumericCoercion
{
    /// <summary>
    /// result is reset to 0 first so every false path leaves 0 behind.
    /// </summary>
    public static bool TryToDouble(object? value, out double result)
    {
        result = 0;
        switch (value)
        {
            case null:
                return false;
            case double dbl:
                return Finite(dbl, out result);
            case float f:
                return Finite(f, out result);
            case decimal dec:
                // Converting decimal to double can lose precision beyond about 15 to 17
                // significant digits.
                return Finite((double)dec, out result);
            case long l:
                return Finite(l, out result);
            case int i:
                return Finite(i, out result);
            case short s:
                return Finite(s, out result);
            case byte b:
                return Finite(b, out result);
            case sbyte sb:
                return Finite(sb, out result);
            case uint ui:
                return Finite(ui, out result);
            case ulong ul:
                // Values of ulong above 2^53 round to the nearest double.
                return Finite(ul, out result);
            case ushort us:
                return Finite(us, out result);
            default:
                // Any other type, including strings, is parsed from its ToString text with the
                // invariant culture, so "1.5" works and "1,5" fails.
                return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
    }

    internal static bool Finite(double v, out double r)
    {
        r = v;
        return true;
    }
}

using System.Globalization;

namespace prineVio.Contracts;

/// <summary>
/// An attribute value read from text into the one typed slot its data type names. With no data
/// type the slot is inferred: int, then decimal, bool, date-time, else text; long only when the
/// data type names it. Text that does not parse as the named type is kept as text.
/// </summary>
public sealed class TypedAttributeValue
{
    public string? ValueString { get; init; }
    public int? ValueInt { get; init; }
    public long? ValueLong { get; init; }
    public decimal? ValueDecimal { get; init; }
    public bool? ValueBit { get; init; }
    public DateTime? ValueDateTimeUtc { get; init; }

    public static TypedAttributeValue Parse(string? raw, string? dataType)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new TypedAttributeValue { ValueString = raw };
        var text = raw.Trim();
        var type = dataType?.Trim().ToLowerInvariant();
        bool infer = string.IsNullOrEmpty(type);

        if ((infer || type is "int" or "integer") && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
            return new TypedAttributeValue { ValueInt = i };
        if (type is "long" or "bigint" && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
            return new TypedAttributeValue { ValueLong = l };
        if ((infer || type is "decimal" or "double" or "float") && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return new TypedAttributeValue { ValueDecimal = d };
        if ((infer || type is "bool" or "boolean" or "bit") && TryParseBool(text, out var b))
            return new TypedAttributeValue { ValueBit = b };
        if ((infer || type is "datetime" or "date") && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            return new TypedAttributeValue { ValueDateTimeUtc = dt };
        return new TypedAttributeValue { ValueString = text };
    }

    /// <summary>true/false, yes/no and 1/0, in any case.</summary>
    public static bool TryParseBool(string? raw, out bool value)
    {
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "true" or "yes" or "1": value = true; return true;
            case "false" or "no" or "0": value = false; return true;
            default: value = false; return false;
        }
    }
}

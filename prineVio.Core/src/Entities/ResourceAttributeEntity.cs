using prineVio.Core.Types;

namespace prineVio.Core.Entities;

public class ResourceAttributeEntity : EntityBase
{
    // Maximum size for JSON parsing to prevent memory exhaustion
    private const int MaxJsonParseSize = 8192;
    
    /// <summary>
    /// Depth capped at 32; cycles are dropped on write instead of throwing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SafeJsonOptions = new()
    {
        MaxDepth = 32,
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles
    };
    public long ResourceId { get; set; }

    public int AttributeTypeCategory { get; set; }
    public int AttributeTypeSubId { get; set; }

    public string AttributeValue { get; set; } = string.Empty;

    public string? PreviousValue { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string? ChangeReason { get; set; }
    public string? OTelKey { get; set; }
    
    public (int Category, int SubId) AttributeType => (AttributeTypeCategory, AttributeTypeSubId);

    
    /// <summary>
    /// Returns default for an empty value or on any deserialize failure.
    /// </summary>
    public T? GetValue<T>()
    {
        if (string.IsNullOrEmpty(AttributeValue))
            return default;

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(AttributeValue, SafeJsonOptions);
        }
        catch
        {
            // Lets a bare, unquoted string such as abc read back as "abc".
            if (typeof(T) == typeof(string))
                return (T)(object)AttributeValue.Trim('"');
            return default;
        }
    }

    /// <summary>
    /// Sets the attribute value with JSON serialization.
    /// </summary>
    /// <param name="value">The value to set</param>
    public void SetValue(object? value)
    {
        // Null is stored as an empty string, which GetValue reads back as default.
        if (value == null)
        {
            AttributeValue = string.Empty;
            return;
        }

        if (value is string strValue)
        {
            // Strings are stored JSON-quoted: abc becomes "abc".
            AttributeValue = System.Text.Json.JsonSerializer.Serialize(strValue);
        }
        else
        {
            try
            {
                // If this throws, the value's ToString text is stored as a JSON string instead.
                AttributeValue = System.Text.Json.JsonSerializer.Serialize(value, SafeJsonOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                // Fallback to string representation if serialization fails
                AttributeValue = System.Text.Json.JsonSerializer.Serialize(value.ToString());
            }
        }
    }

    /// <summary>
    /// Gets the raw attribute value as object.
    /// </summary>
    /// <returns>The raw attribute value</returns>
    public object? GetRawValue()
    {
        if (string.IsNullOrEmpty(AttributeValue))
            return null;
        
        var trimmed = AttributeValue.TrimStart();
        if (trimmed.Length == 0)
            return null;
        
        // Security: only treat as JSON if it looks like valid JSON (starts with {, [, ", or number)
        var firstChar = trimmed[0];
        
        // Check size limit to prevent memory exhaustion
        if (AttributeValue.Length > MaxJsonParseSize)
        {
            // For very large values, treat as plain string if it looks like one
            if (trimmed.StartsWith('"') && trimmed.EndsWith('"') && trimmed.Length > 1)
                return trimmed[1..^1]; // Return unquoted string
            // A large value that is not one quoted string comes back raw, even if it is a number.
            return AttributeValue; // Return as-is (raw object)
        }
        
        if (firstChar == '"')
        {
            // Looks like a JSON string - try to deserialize
            if (trimmed.EndsWith('"') && trimmed.Length > 1)
            {
                try
                {
                    // Unescapes JSON, so "a\"b" yields a"b.
                    return System.Text.Json.JsonSerializer.Deserialize<string>(trimmed);
                }
                catch
                {
                    // Malformed escapes fall back to just stripping the outer quotes.
                    return trimmed[1..^1]; // Fallback to unquoted
                }
            }
            // Only an opening quote: returned raw, leading whitespace included.
            return AttributeValue;
        }
        
        // Try to parse as type-specific values safely
        if (trimmed == "true") return true;
        if (trimmed == "false") return false;
        // The literal null and an empty value both read as null.
        if (trimmed == "null") return null;
        
        // Try to parse as number (handles both int and decimal)
        if (char.IsDigit(firstChar) || firstChar == '-')
        {
            // Integers in long range come back as long; larger or fractional ones try double.
            if (long.TryParse(trimmed, out var longVal))
                return longVal;
            // Parsing uses the invariant culture, so a decimal separator is always a dot.
            if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var doubleVal))
                return doubleVal;
            // Text such as "-abc" or "12x" comes back unchanged.
            return AttributeValue; // Return as-is if parsing fails
        }
        
        // Security: avoid deserializing unknown objects/arrays without type information
        // as this could lead to type confusion attacks
        if (firstChar == '{' || firstChar == '[')
        {
            // Return raw JSON string instead of deserializing to avoid type confusion
            return AttributeValue;
        }
        
        // Fallback: return as-is for safety
        return AttributeValue;
    }
}

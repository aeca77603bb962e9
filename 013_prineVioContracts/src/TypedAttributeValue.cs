namespace prineVio.Contracts;

/// <summary>Reads attribute values that are stored as text.</summary>
public static class TypedAttributeValue
{
    /// <summary>Reads "true"/"false" (any case) or "1"/"0", ignoring surrounding blanks.</summary>
    public static bool TryParseBool(string? raw, out bool value)
    {
        string text = raw?.Trim() ?? string.Empty;
        if (bool.TryParse(text, out value)) return true;
        value = text == "1";
        return text is "1" or "0";
    }
}

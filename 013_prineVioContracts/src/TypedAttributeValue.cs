namespace prineVio.Contracts;

/// <summary>Reads attribute values, which travel as text, as typed values.</summary>
public sealed class TypedAttributeValue
{
    /// <summary>true/false, 1/0, yes/no, y/n and on/off, ignoring case and surrounding blanks.</summary>
    public static bool TryParseBool(string? raw, out bool value)
    {
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "true" or "1" or "yes" or "y" or "on":
                value = true;
                return true;
            case "false" or "0" or "no" or "n" or "off":
                value = false;
                return true;
            default:
                value = false;
                return false;
        }
    }
}

namespace prineVio.Contracts;

/// <summary>The event sources whose reference id is a check type id.</summary>
public static class EventSources
{
    /// <summary>The source of the events that checks raise.</summary>
    private const string Check = "Check";

    /// <summary>True when events of this source carry a check type id as their reference id.</summary>
    public static bool NamesACheckType(ReadOnlySpan<char> source) =>
        source.Trim().Equals(Check, StringComparison.OrdinalIgnoreCase);
}

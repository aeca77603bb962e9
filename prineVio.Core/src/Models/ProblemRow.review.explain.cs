using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>Key and title helpers for finding snapshots: the key falls back to the event type when the source reference is empty.</summary>
public static class FindingSnapshots
{
    /// <summary>The occurrence key: <c>source:referenceId</c>, or <c>eventtype:id</c> when there is no reference id.</summary>
    public static string KeyFor(string source, string? referenceId, int eventTypeId)
    {
        // A null or empty reference id both fall back to the event-type key, so "src:" is never
        // produced.
        if (!string.IsNullOrEmpty(referenceId))
            return source + ":" + referenceId;
        return $"eventtype:{eventTypeId}";
    }

    /// <summary>The positive check-type id named by a key whose source names a check type; <see langword="null"/> otherwise.</summary>
    public static int? CheckTypeIdIn(string? checkTypeKey)
    {
        if (string.IsNullOrEmpty(checkTypeKey))
            return null;
        var separator = checkTypeKey.IndexOf(':');
        // A separator at index 0 means an empty source, and one at the end means an empty id; both
        // yield null.
        if (separator <= 0 || separator == checkTypeKey.Length - 1)
            return null;
        if (!EventSources.NamesACheckType(checkTypeKey.AsSpan(0, separator)))
            return null;
        // Zero and negative ids are rejected as well as non-numeric text, so any value returned is
        // always positive.
        if (!int.TryParse(checkTypeKey.AsSpan(separator + 1), out var id) || id <= 0)
            return null;
        return id;
    }

    /// <summary>The title, or the event-type name when the title is empty (an empty string when both are missing).</summary>
    public static string TitleOr(string? title, string? eventTypeName)
    {
        if (!string.IsNullOrEmpty(title))
            return title;
        return eventTypeName ?? string.Empty;
    }
}

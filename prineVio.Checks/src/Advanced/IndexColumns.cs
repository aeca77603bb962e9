namespace prineVio.Checks.Advanced;

/// <summary>
/// Splits the comma-separated column lists the collector stores for an index or for a DTA
/// recommendation.
/// </summary>
public static class IndexColumns
{
    /// <summary>
    /// Key-column entries with any <c>ASC</c>/<c>DESC</c> suffix retained.
    /// </summary>
    public static string[] SplitWithDirection(string? columns)
    {
        // A null or empty list gives an empty array rather than one blank entry.
        if (string.IsNullOrEmpty(columns))
            return Array.Empty<string>();

        // Blank entries from stray or trailing commas are dropped; for example "a, ,b," gives
        // ["a","b"].
        return columns.Split(',')
                      .Select(c => c.Trim())
                      .Where(c => c.Length > 0)
                      .ToArray();
    }

    /// <summary>
    /// Splits a stored <c>key_columns</c> entry into column name and whether the key is
    /// descending. The entry may carry an <c> ASC</c>/<c> DESC</c> suffix; these are sort
    /// directions, not part of the column name.
    /// </summary>
    public static (string Column, bool Descending) SplitDirection(string entry)
    {
        var trimmed = entry.Trim();
        // Only " DESC" with a leading space marks descending, so a column whose name merely ends
        // in "desc" with no space stays ascending.
        var descending = trimmed.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase);
        return (StripDirection(trimmed), descending);
    }

    /// <summary>
    /// Entries with any direction suffix removed.
    /// </summary>
    public static string[] Parse(string? columns)
    {
        return SplitWithDirection(columns)
               .Select(StripDirection)
               .Where(c => c.Length > 0)
               .ToArray();
    }

    /// <summary>
    /// Entries with surrounding brackets removed.
    /// </summary>
    public static string[] ParseBracketed(string? columns)
    {
        // Any direction suffix is kept here, only brackets are stripped; suggestion lists are not
        // expected to carry one.
        return SplitWithDirection(columns)
               .Select(c => c.Trim('[', ']').Trim())
               .Where(c => c.Length > 0)
               .ToArray();
    }

    private static string StripDirection(string column)
    {
        // Only one suffix is removed, and DESC is tested before ASC; for example "[a] DESC"
        // becomes "[a]".
        foreach (var suffix in new[] { " DESC", " ASC" })
        {
            if (column.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return column[..^suffix.Length].TrimEnd();
        }
        return column;
    }

    /// <summary>
    /// True when <paramref name="prefix"/> appears at the start of <paramref name="full"/>
    /// in the same order.
    /// </summary>
    public static bool IsLeftPrefix(string[] prefix, string[] full)
    {
        // An empty prefix never matches, and neither does one longer than the full list.
        if (prefix.Length == 0 || prefix.Length > full.Length)
            return false;

        for (var i = 0; i < prefix.Length; i++)
        {
            if (!string.Equals(prefix[i], full[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when the first <c>required.Length</c> key columns are exactly the set
    /// <paramref name="required"/>, in either order but nothing else. Used for uniqueness:
    /// the set is what makes the constraint true, not any arrangement of it.
    /// </summary>
    public static bool LeadingSetMatches(string[] indexKeys, string[] required)
    {
        if (required.Length == 0 || indexKeys.Length < required.Length)
            return false;

        // Duplicates in the leading keys collapse in the set, so keys ["a","a"] do not match
        // required ["a","b"].
        var set = new HashSet<string>(indexKeys.Take(required.Length), StringComparer.OrdinalIgnoreCase);
        return set.SetEquals(required);
    }
}

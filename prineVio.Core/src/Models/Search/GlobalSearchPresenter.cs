namespace prineVio.Core.Models.Search;

/// <summary>
/// How the popup search reads and where its sections point — in one place so the wording is decided
/// once rather than per caller (every reader sees the same word
/// — a specific surface, exact).
/// </summary>
public static class GlobalSearchPresenter
{
    /// <summary>Heading for the resource section. Matches the Resources page's own term.</summary>
    public const string Resources = "Resources";

    /// <summary>Heading for the project section.</summary>
    public const string Projects = "Projects";

    /// <summary>Heading for the work-item section.</summary>
    public const string WorkItems = "Work items";

    /// <summary>
    /// The single notice a capped section shows.
    /// </summary>
    public const string CappedNotice = "More match than we can show. Type a little more to narrow it.";

    /// <summary>
    /// The order the two kinds are displayed in, independent of their enum integers — those are a bit
    /// mask, so reordering the enum (or adding a kind) would silently reorder every popup (a
    /// displayed choice, not the enumerator itself).
    /// </summary>
    public static int DisplayOrder(SearchKinds kind) => kind switch
    {
        SearchKinds.Resources => 0,
        SearchKinds.WorkItems => 1,
        _ => 99,
    };

    /// <summary>
    /// A section's "See all" target — the page that searches this kind properly, carrying the term.
    /// The same <c>?search=</c> the header popup already uses.
    ///
    /// <para>Returns <see langword="null"/> for a kind that has no such page, or an empty term, so the
    /// caller omits the link rather than point somewhere that searches nothing.</para>
    /// </summary>
    public static string? SeeAllHref(SearchKinds kind, string? term)
    {
        // The term is trimmed before the emptiness test, so a blank term gives no link.
        string value = term?.Trim() ?? "";

        if (value.Length == 0)
            return null;

        // Escaping keeps characters such as & or # in the term from breaking the query string.
        string encoded = Uri.EscapeDataString(value);

        return kind switch
        {
            SearchKinds.Resources => "/resources?search=" + encoded,
            SearchKinds.WorkItems => "/work-items?search=" + encoded,
            _ => null,
        };
    }

    /// <summary>
    /// The first page the popup's link reaches, in the order the sections print — Resources, then work
    /// items — so the footer link reads as picking the first heading.
    /// </summary>
    public static string? FirstSeeAllHref(SearchKinds kinds, string? term)
    {
        // The union and the empty mask name no kind of their own, so they are not links either.
        IEnumerable<SearchKinds> ordered = Enum.GetValues<SearchKinds>()
            .Where(kind => kind is not (SearchKinds.None or SearchKinds.All) && kinds.HasFlag(kind))
            .OrderBy(DisplayOrder);

        // The first kind that yields a link wins; kinds with no page are skipped rather than
        // ending the search.
        foreach (SearchKinds kind in ordered)
        {
            if (SeeAllHref(kind, term) is { } href)
                return href;
        }

        return null;
    }

    /// <summary>
    /// A resource row's subtitle: its parent and its type, joined with "·".
    ///
    /// <para>Either part may be the empty string rather than null — the server writes "" for a missing
    /// parent — so this treats both as absent.</para>
    /// </summary>
    public static string? ResourceSubtitle(string? parentName, string? typeName)
    {
        // Trimming means a whitespace-only part is treated as absent.
        string parent = parentName?.Trim() ?? "";
        string type = typeName?.Trim() ?? "";

        // "·" joins them only because both are present; on its own it would read as a broken value.
        if (parent.Length > 0 && type.Length > 0)
            return parent + " · " + type;

        // With only one part present it is returned alone, without the "·" joiner.
        if (parent.Length > 0)
            return parent;

        if (type.Length > 0)
            return type;

        // Null rather than "" so the caller can omit the subtitle line.
        return null;
    }

    /// <summary>
    /// The dropdown's one sentence when nothing came back at all.
    ///
    /// <para>Both kinds empty reads "nothing" rather than naming a section.</para>
    /// </summary>
    public static string EmptySentence(SearchKinds kinds)
    {
        // HasFlag is true for every flag set, so a mask with both kinds yields both words.
        List<string> searched = new(2);

        if (kinds.HasFlag(SearchKinds.Resources))
            searched.Add("resources");

        if (kinds.HasFlag(SearchKinds.WorkItems))
            searched.Add("work items");

        // With two kinds this reads "No matching resources or work items."; the join would also
        // list more kinds comma-separated.
        return searched.Count switch
        {
            0 => "There is nothing to search here.",
            1 => "No matching " + searched[0] + ".",
            _ => "No matching " + string.Join(", ", searched.Take(searched.Count - 1))
                 + " or " + searched[^1] + ".",
        };
    }

    /// <summary>
    /// The notice a section shows when one kind could not be searched at all — "More match than we
    /// can show" would be true of a request that never ran.
    /// </summary>
    public static string IncompleteSentence(SearchKinds kind)
    {
        // Reuses the section headings so the notice names the kind the same way its heading does;
        // e.g. "Work items could not be searched. Try again in a moment."
        string subject = kind switch
        {
            SearchKinds.Resources => Resources,
            SearchKinds.WorkItems => WorkItems,
            _ => "Some results",
        };

        return subject + " could not be searched. Try again in a moment.";
    }
}

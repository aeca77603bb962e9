namespace prineVio.Core.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using prineVio.Contracts;

/// <summary>
/// Frontend-agnostic decisions for the Resources drawer's Components
/// section. That section
/// shows a resource's <b>containment</b> children (Server, Firewall,
/// Server app, …), but only for the types routed to their own full screens
/// — usually just Web app.
///
/// <para>This type holds every headline the section can show, all of them
/// the pure halves of the component's switch logic, with no Blazor/MAUI
/// reference: "hidden children exist" vs "nothing" vs "failed", the
/// heading's noun phrase (<see cref="DescribeHiddenTypes"/> — "web apps" or
/// "servers or web apps"), and grouping children by their type
/// (<see cref="Group"/>). The <c>.razor</c> keeps the await/fallback
/// control flow and the markup.</para>
/// </summary>
public static class ResourceComponentsPresenter
{
    /// <summary>
    /// The section heading.
    /// </summary>
    public const string SectionTitle = "Components";

    /// <summary>
    /// How many components the section shows before the "more than this
    /// list shows" note.
    /// </summary>
    public const int PageSize = 200;

    /// <summary>The error box's message when the child re-read fails.</summary>
    public const string ErrorMessage =
        "Couldn't load the components for this resource. Re-open this tab to try again.";

    /// <summary>The empty state's title.</summary>
    public const string EmptyTitle = "Nothing collected yet";

    /// <summary>
    /// Whether this resource has any child type routed to a full screen — the
    /// section's tab-visibility gate.
    /// </summary>
    public static bool HasComponents(ReferenceDataCache? refCache, int? resourceTypeId) =>
        refCache is not null && resourceTypeId.HasValue
            && refCache.GetHiddenChildResourceTypes(resourceTypeId.Value).Count > 0;

    /// <summary>
    /// The heading's noun phrase — the hidden types' names, lowercased and
    /// sorted: 1 name as is, 2 joined with "or", ≥3 "a, b or N other types".
    /// Falls back to the generic "components" when there is no cache, no
    /// type, or no hidden type.
    /// </summary>
    public static string DescribeHiddenTypes(ReferenceDataCache? refCache, int? resourceTypeId)
    {
        // Without a cache or a type id there is nothing to look up, so the generic noun is
        // returned before any query; the section never fails on either missing.
        if (refCache is null || !resourceTypeId.HasValue) return "components";

        // Names are lowercased before sorting so the phrase reads mid-sentence ("No web apps have
        // been…"); the case-insensitive sort keeps the order stable whatever casing the cache
        // holds.
        var names = refCache.GetHiddenChildResourceTypes(resourceTypeId.Value)
            .Select(t => t.DisplayName.ToLowerInvariant())
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With four names a, b, c, d the phrase is "a, b or 2 other types"; with three it is "a, b
        // or 1 other type". Only the first two names ever appear, and the count picks singular or
        // plural.
        return names.Count switch
        {
            0 => "components",
            1 => names[0],
            2 => $"{names[0]} or {names[1]}",
            _ => $"{names[0]}, {names[1]} or {names.Count - 2} other "
                 + (names.Count - 2 == 1 ? "type" : "types"),
        };
    }

    /// <summary>
    /// The empty state's body — "No <c>&lt;noun&gt;</c> have been collected
    /// for this resource."
    /// </summary>
    public static string EmptyMessage(ReferenceDataCache? refCache, int? resourceTypeId) =>
        $"No {DescribeHiddenTypes(refCache, resourceTypeId)} have been collected for this resource.";

    /// <summary>
    /// The truncation note, given the number of components actually shown.
    /// </summary>
    public static string TruncationMessage(int shownCount) =>
        $"Showing the first {shownCount}. There are more than this list shows — "
        + "use the screen built for them when you need the full set.";

    /// <summary>
    /// Groups loaded children under a plain-language type header: resolved
    /// display name first, then the OTel type string, then "Other"; groups
    /// ordered by header, children by name (case-insensitive throughout).
    /// </summary>
    public static IReadOnlyList<ResourceComponentGroup> Group(IEnumerable<Resource> children)
    {
        // A null sequence throws here, before any grouping; an empty sequence yields an empty
        // list, so the caller must show the empty state itself.
        ArgumentNullException.ThrowIfNull(children);
        // Groups are sorted by header and children by name within each group, both
        // case-insensitive, so the drawer's layout does not depend on the order the children
        // arrived in.
        return children
            .GroupBy(HeaderFor)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ResourceComponentGroup(g.Key, g.OrderBy(c => c.Name,
                       StringComparer.OrdinalIgnoreCase).ToList()))
            .ToList();
    }

    /// <summary>
    /// Whitespace-only names count as missing, so a blank display name falls through to the OTel
    /// type and then to "Other"; children with no usable type all share the one "Other" group.
    /// </summary>
    private static string HeaderFor(Resource child) =>
        !string.IsNullOrWhiteSpace(child.TypeDisplayName) ? child.TypeDisplayName!
        : !string.IsNullOrWhiteSpace(child.ResourceTypeOTelName) ? child.ResourceTypeOTelName!
        : "Other";
}

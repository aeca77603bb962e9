namespace prineVio.Core.Models.Search;

/// <summary>
/// One line of the popup search — a resource or a work item, flattened once so the popup renders plain
/// lines instead of doing the lookups the desktop macros perform inside their SELECTs.
///
/// <para>One shape for both kinds is deliberate: the popup draws them the same way and is kept quiet
/// rather than gaining a third.</para>
/// </summary>
/// <param name="Kind">Which kind of row this is, so a section never mixes the two.</param>
/// <param name="Title">The line a person reads and picks on.</param>
/// <param name="Subtitle">Secondary text: a resource's parent and type; a work item's project.</param>
/// <param name="Href">Where picking it goes — the same URL the full pages use, so the popup and the
/// pages never construct links two ways.</param>
/// <param name="Guid">The row's own identity, so the caller can tell two results apart without
/// comparing titles.</param>
/// <param name="TypeId">A resource's <c>DbResourceType.Id</c> — kept so the pack button can be shown
/// without a second query. <see langword="null"/> for work items, and for the row a search hand
/// to the inline editor, which is built from text the server does not return.</param>
public sealed record SearchResultRow(
    SearchKinds Kind,
    [property: System.ComponentModel.DataAnnotations.StringLength(200)]
    string Title,
    [property: System.ComponentModel.DataAnnotations.StringLength(200)]
    string? Subtitle,
    [property: System.ComponentModel.DataAnnotations.StringLength(500)]
    string Href,
    Guid Guid,
    int? TypeId = null);

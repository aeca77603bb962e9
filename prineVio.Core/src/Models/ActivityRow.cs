using System.ComponentModel.DataAnnotations;
using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// The shared timeline currency — one row of the
/// merged Activity stream. Every feed projects into this same shape so the merge is
/// pure (<see cref="ActivityStreamMerger"/>), the RSS projection needs no special case,
/// and the web renders one shape with a per-<see cref="Source"/> glyph and deep-link.
/// Storage-free, like <see cref="DeviceCategoryResult"/>: the rows are projected on
/// read from the feeds' own tables.
/// </summary>
/// <param name="Source">Which feed the row came from.</param>
/// <param name="SourceId">
/// The feed's own row id. Never cross-feed unique — with <see cref="Source"/> it forms
/// <see cref="Id"/>, which is why the merged, sorted stream carries no single long.
/// </param>
/// <param name="WhenUtc">The UTC instant the activity happened — the sort key.</param>
/// <param name="What">The one-line summary.</param>
/// <param name="Kind">
/// The per-row type key (ClassificationEvent kind value, log scope, update type, …) —
/// the web's glyph and deep-link input, stable for (de)serialisation.
/// </param>
/// <param name="Actor">Who or what acted: "model", "armis", a tracked account, a service name.</param>
/// <param name="Scope">
/// What the row is about — the resource name, or the category label for a
/// whole-category band change.
/// </param>
/// <param name="Level">The OTel severity; <see langword="null"/> for non-log rows.</param>
/// <param name="ResourceId">
/// The related resource's id for deep-linking (0 when the row carries no single
/// resource — a category band change does not).
/// </param>
/// <param name="Href">
/// The web path to open for the row — the web's own route, projected server-side so
/// the feeds stay path-agnostic (<see cref="ActivityHrefBuilder"/>). Null when the row
/// has nowhere to open (a category band change has no single resource).
/// </param>
public sealed record ActivityRow(
    ActivitySource Source,
    long SourceId,
    DateTime WhenUtc,
    [property: MaxLength(4000)] string What,
    [property: MaxLength(64)] string? Kind = null,
    [property: MaxLength(200)] string? Actor = null,
    [property: MaxLength(200)] string? Scope = null,
    OTelLogLevel? Level = null,
    int ResourceId = 0,
    [property: MaxLength(500)] string? Href = null) : IEntitySummary
{
    /// <summary>
    /// Stable identity: "{Source}:{SourceId}" — the same identity convention as
    /// <see cref="DeviceCategoryResult.Id"/>, with the enum's name so the value survives
    /// a reorder.
    /// </summary>
    public string Id => $"{Source}:{SourceId}";

    // ── IEntitySummary ──────────────────────────────────────────────────
    // So the blazor-common timeline primitive consumes this row directly — the shape
    // the web already renders gets a home, instead of a row type per consumer. Title
    // is non-null by the model's contract; the rest carry no entity meaning here.

    string IEntitySummary.Title => What;

    /// <summary>The scope — the resource, or the category for a band change.</summary>
    string? IEntitySummary.ResourceName => Scope;

    /// <summary>The display name of the OTel severity; <see langword="null"/> for non-log rows.</summary>
    string? IEntitySummary.Severity => Level?.ToString();

    /// <summary>
    /// The sort key doubles as the timeline timestamp, so both orderings agree.
    /// </summary>
    DateTime IEntitySummary.TimestampUtc => WhenUtc;
}

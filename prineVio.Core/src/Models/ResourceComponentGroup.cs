using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// Loaded component resources grouped under a header — the nested component
/// shape alongside the flat rows (MPS-309).
/// </summary>
/// <remarks>
/// Deliberately NOT named ComponentGroup, which is the tree UI's virtual branch.
/// </remarks>
public sealed record ResourceComponentGroup(
    [property: StringLength(200)] string Header,
    IReadOnlyList<Resource> Rows)
{
    /// <summary>
    /// Mirrors Rows, so a header's count always equals the rows it holds.
    /// </summary>
    public int Count => Rows.Count;
}

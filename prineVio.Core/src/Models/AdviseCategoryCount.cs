namespace prineVio.Core.Models;

/// <summary>
/// How many <see cref="DeviceCategoryResult"/> rows in the current category set sit on a
/// confidence band for one category — the ground-truth
/// facts behind the Categorize launch banner ("94 at 0.95+, …"). <see cref="Total"/> is
/// every resource with a judgment in one <see cref="DeviceCategoryResult.CategorySetVersion"/>,
/// categorised or not; <see cref="ByBand"/> buckets those that are categorised with a score,
/// keyed by the portable band name (<see cref="Advise.ConfidenceBands.HighName"/> and
/// friends) with zeros filled across the website ladder — the endpoint fills the same way,
/// so consumers index without checking for missing bands.
/// </summary>
public sealed record AdviseCategoryCount(
    [property: System.ComponentModel.DataAnnotations.StringLength(50)] string Category,
    int Total,
    IReadOnlyDictionary<string, int> ByBand)
{
    /// <summary>The count for one named band — 0 when the band has no member.</summary>
    public int Band(string band) => ByBand.TryGetValue(band, out var count) ? count : 0;
}

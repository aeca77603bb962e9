using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// Portfolio-level health rollup from project list rows. Pure computation —
/// no I/O, safe from App and tests. Counts every <see cref="ProjectRagStatuses.All"/>
/// value present on the projects so filter chips, the summary line, and the
/// portfolio bar all agree on zero-count statuses too.
/// </summary>
/// <param name="TotalProjects">Count of projects in the rollup.</param>
/// <param name="CountByRag">Count per status; includes a zero entry for every status with none present.</param>
/// <param name="OverallDone">Sum of Done across all projects.</param>
/// <param name="OverallTotal">Sum of Total across all projects.</param>
public sealed record PortfolioHealthSummary(
    int TotalProjects,
    IReadOnlyDictionary<string, int> CountByRag,
    int OverallDone,
    int OverallTotal)
{
    /// <summary>
    /// Overall percentage (Done/Total, rounded to whole). 0 when nothing is
    /// planned at all — Total=0 must never NaN downstream.
    /// </summary>
    public double OverallPercent =>
        OverallTotal == 0 ? 0 : Math.Round(100.0 * OverallDone / OverallTotal);

    /// <summary>
    /// Projects needing attention: every non-Healthy status. The chip is
    /// named "At risk" but the threshold covers AtRisk + OffTrack + Blocked —
    /// the UI's copy must match its rule.
    /// </summary>
    public int AtRiskCount =>
        CountByRag.GetValueOrDefault("AtRisk")
        + CountByRag.GetValueOrDefault("OffTrack")
        + CountByRag.GetValueOrDefault("Blocked");
}

public static class PortfolioHealthCalculator
{
    public static PortfolioHealthSummary Compute(IReadOnlyList<ProjectListItemDto> projects)
    {
        ArgumentNullException.ThrowIfNull(projects);

        // Matching ignores case, so a status in different casing adds to the seeded entry instead
        // of creating a separate key.
        var countByRag = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var status in ProjectRagStatuses.All)
        {
            countByRag[status] = 0;
        }

        foreach (var project in projects)
        {
            // A missing or empty status is counted as NoUpdate.
            var key = string.IsNullOrEmpty(project.RagStatus) ? "NoUpdate" : project.RagStatus;
            // Statuses outside the known list still get their own entry, starting from zero.
            countByRag[key] = countByRag.GetValueOrDefault(key) + 1;
        }

        // Done and Total are summed as int, so a very large portfolio would overflow; an empty
        // list gives zero totals and a zero percent.
        return new PortfolioHealthSummary(
            projects.Count,
            countByRag,
            projects.Sum(p => p.Done),
            projects.Sum(p => p.Total));
    }
}

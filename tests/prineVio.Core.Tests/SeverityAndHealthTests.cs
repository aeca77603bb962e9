/*
 * Checks the severity helpers, which sort free-text severities into bands, rank them and turn them
 * into statuses, and the portfolio health calculator, which counts projects by RAG status and
 * works out overall progress from done and total counts.
 */
using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class SeverityAndHealthTests
{
    [Fact]
    public void Severities_fall_into_bands_ranked_worst_first_and_unknown_lands_in_other()
    {
        // Input is trimmed and case is ignored; "warning" falls into the Medium band, and unknown
        // or null text falls into Other.
        Assert.Equal(SeverityBands.Medium, SeverityBands.Of(" warning "));
        Assert.Equal(SeverityBands.Info, SeverityBands.Of("Informational"));
        Assert.Equal(SeverityBands.Other, SeverityBands.Of("Sev9"));
        Assert.Equal(SeverityBands.Other, SeverityBands.Of(null));
        Assert.Equal("Critical,Error,High,Medium,Warning,Low,Info,Information", SeverityBands.RankOrderCsv);
        Assert.Equal(SeverityBands.Error, SeverityBands.Worst(SeverityBands.Low, SeverityBands.Error));
        // Worst ignores a null band.
        Assert.Equal(SeverityBands.Low, SeverityBands.Worst(null, SeverityBands.Low));
        Assert.Null(SeverityBands.FromRank(7));
        // A null entry is tolerated, and Error makes the roll-up FixNow.
        Assert.Equal(FindingStatus.FixNow, FindingStatuses.RollUp(["Low", "Error", null!]));
        Assert.Equal(FindingStatus.WorthWatching, FindingStatuses.OfSeverity("unheard-of"));
    }

    [Fact]
    public void Portfolio_counts_every_status_and_treats_a_blank_one_as_no_update()
    {
        // "atrisk" and "Blocked" both count toward AtRiskCount, a null status counts as NoUpdate,
        // and Paused gets its own count.
        var summary = PortfolioHealthCalculator.Compute(
        [
            new ProjectListItemDto { RagStatus = "atrisk", Done = 3, Total = 4 },
            new ProjectListItemDto { RagStatus = "Blocked", Done = 0, Total = 4 },
            new ProjectListItemDto { RagStatus = null, Done = 1, Total = 1 },
            new ProjectListItemDto { RagStatus = "Paused" },
        ]);

        Assert.Equal(4, summary.TotalProjects);
        Assert.Equal(0, summary.CountByRag["Healthy"]);
        Assert.Equal(0, summary.CountByRag["OffTrack"]);
        Assert.Equal(1, summary.CountByRag["NoUpdate"]);
        Assert.Equal(1, summary.CountByRag["Paused"]);
        Assert.Equal(2, summary.AtRiskCount);
        // Done 3 + 0 + 1 + 0 = 4 over total 4 + 4 + 1 + 0 = 9 is 44.4%, shown as 44.
        Assert.Equal(44, summary.OverallPercent);
        // An empty portfolio gives 0 rather than dividing by zero.
        Assert.Equal(0, PortfolioHealthCalculator.Compute([]).OverallPercent);
    }
}

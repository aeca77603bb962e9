/*
 * Checks the comparison helpers. CompareConsensus ranks differing attribute rows by their majority
 * value and outliers and words a summary. ComparePresenter checks whether a selection of resources
 * can be compared against the reference catalogue, formats cell values, and decides whether a
 * comparison must be fetched again.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class CompareTests
{
    /// <summary>
    /// Builds a comparison row whose display name equals its attribute name, with one value and one
    /// cell state per column.
    /// </summary>
    private static WebAttributeRow Row(string name, DiffType diff, string?[] values, CompareCellState[] states) => new()
    {
        AttributeName = name,
        DisplayName = name,
        DiffType = diff,
        Values = values.ToList(),
        CellStates = states.ToList(),
    };

    /// <summary>
    /// Short aliases for the three cell states keep the row tables readable.
    /// </summary>
    private static readonly CompareCellState M = CompareCellState.Match, D = CompareCellState.Different, X = CompareCellState.Missing;

    [Fact]
    public void Consensus_ranks_the_differing_rows_and_names_the_worst()
    {
        var result = new WebComparisonResult
        {
            Columns = [new() { Name = "prod" }, new() { Name = "test" }, new() { Name = "dev" }, new() { Name = "uat" }],
            Root = new WebCompareNode
            {
                Label = "server",
                Rows =
                [
                    Row("maxdop", DiffType.ValuesOnly, ["8", "8", "8", "4"], [M, M, M, D]),
                    Row("collation", DiffType.Full, ["A", null, "A", null], [M, X, M, X]),
                    Row("edition", DiffType.Same, ["E", "E", "E", "E"], [M, M, M, M]),
                    Row("cost", DiffType.Sequence, ["1", "2", "3", "4"], [D, D, D, D]),
                ],
            },
        };

        // Only the two rows that differ by value are ranked. maxdop has one outlier and collation
        // has two, so maxdop comes first.
        var ranked = CompareConsensus.RankAll(result);

        // Same and Sequence rows are not differences; the fewer the outliers, the higher the row.
        Assert.Equal(["maxdop", "collation"], ranked.Select(r => r.AttributeName));
        // For maxdop, "8" is the consensus held by 3 of the 4 columns, and uat is the single
        // outlier with "4".
        Assert.Equal(("8", 3, 4), (ranked[0].ConsensusValue, ranked[0].AgreeingCount, ranked[0].TotalCount));
        Assert.Equal(("uat", "4", false), (ranked[0].Outliers[0].ResourceName, ranked[0].Outliers[0].Value, ranked[0].Outliers[0].IsAbsent));
        // collation's two outliers are absent cells rather than different values.
        Assert.Equal(2, ranked[1].AbsentCount);
        // The summary counts 2 ranked rows out of 4 in total and names the top-ranked row with its
        // outlier value and share.
        Assert.Equal("2 of 4 attributes differ across the 4 selected. Worst: maxdop is 4 for 1 of 4", CompareConsensus.DescribeConsensus(result, ranked));

        // The predicate receives a row and a value. Marking "A" as likely wrong lifts collation
        // above maxdop.
        var likelyWrong = CompareConsensus.RankAll(result, (row, value) => value == "A");
        Assert.Equal("collation", likelyWrong[0].AttributeName);
        // The cost row has every cell different, so it has no majority value.
        Assert.False(CompareConsensus.Rollup(result.Root.Rows[3], result.Columns).HasConsensus);
        // The aliases the classifier writes are the same cells the consensus reads.
        Assert.Equal([CompareCellState.Match, CompareCellState.Missing, CompareCellState.Different],
            [CompareCellState.None, CompareCellState.Difference, CompareCellState.Neutral]);
    }

    [Fact]
    public async Task Compare_presenter_checks_the_selection_against_the_catalogue_and_formats_cells()
    {
        var cache = await ReferenceCatalogue.LoadAsync();
        Resource Of(int type, string name) => new() { ResourceTypeId = type, Name = name };

        // This selection gets no message, which here means there is no objection to comparing it.
        Assert.Null(ComparePresenter.DescribeIncompatibleSelection([Of(1, "a"), Of(6, "b"), new Resource()], cache));
        // The first object is named by its resource name and the second, whose name is empty, by
        // its type key.
        Assert.Equal(
            "Server 'a' and host.firewall aren't the same kind of object, so there is nothing to line up side by side. Pick objects of the same kind — two hosts, or two databases.",
            ComparePresenter.DescribeIncompatibleSelection([Of(1, "a"), Of(4, "")], cache));
        Assert.True(ComparePresenter.IsComparable(Of(2, "db"), cache));
        Assert.False(ComparePresenter.IsComparable(Of(3, "web"), cache));
        Assert.False(ComparePresenter.IsComparable(new Resource(), cache));

        // Cell formatting: a datetime value is converted to the given time zone and shown in the
        // short "g" pattern, a null or out-of-range index shows an em dash, an empty string stays
        // empty, and a unit is appended after a space.
        var row = new WebAttributeRow { Values = ["2026-03-01T10:00:00Z", null, ""], DataType = "datetime", Unit = "ms" };
        Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0).ToString("g"), ComparePresenter.FormatValue(row, 0, TimeZoneInfo.Utc));
        Assert.Equal("—", ComparePresenter.FormatValue(row, 1, TimeZoneInfo.Utc));
        Assert.Equal("", ComparePresenter.FormatValue(row, 2, TimeZoneInfo.Utc));
        Assert.Equal("—", ComparePresenter.FormatValue(row, 9, TimeZoneInfo.Utc));
        Assert.Equal("5 ms", ComparePresenter.FormatValue(new WebAttributeRow { Values = ["5"], Unit = "ms" }, 0, TimeZoneInfo.Utc));

        // The current result holds differences only. Asking for the full set needs a refetch,
        // which returns the column guids, while asking for differences again does not.
        var current = new WebComparisonResult { DifferencesOnly = true, Columns = [new() { ResourceGuid = Guid.Empty }] };
        Assert.True(ComparePresenter.TryGetRefetchGuids(current, differencesOnlyRequested: false, out var guids));
        Assert.Single(guids);
        Assert.False(ComparePresenter.TryGetRefetchGuids(current, differencesOnlyRequested: true, out _));
    }
}

/*
 * Turns each compared attribute row into a consensus summary, orders the summaries worst first and
 * builds a one-line text description. RankAll keeps only rows flagged as different, calls Rollup
 * on each against the result's shared Columns list, then sorts by Rank and then by name, ignoring
 * case. DescribeConsensus reads the first ranked entry as the worst. Rollup relies on each row's
 * Values and CellStates lining up by index with Columns.
 */
namespace prineVio.Core.Models;

/// <summary>
/// Rolls a compared attribute up into its consensus, ranks the differing
/// attributes and describes the comparison in one line.
/// </summary>
public static class CompareConsensus
{
    public static AttributeConsensus Rollup(
        WebAttributeRow row,
        IReadOnlyList<WebCompareColumn> columns,
        Func<WebAttributeRow, string, bool>? isLikelyWrong = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(columns);

        var values = row.Values;
        var total = values.Count;
        if (total == 0)
            return AttributeConsensus.None(row);

        // StateAt reads any position beyond CellStates as Match, so a short or empty CellStates
        // list puts those columns in matching.
        var matching = new List<int>();
        var outlierColumns = new List<int>();
        for (var column = 0; column < total; column++)
        {
            if (row.StateAt(column) == CompareCellState.Match)
                matching.Add(column);
            else
                outlierColumns.Add(column);
        }

        // HasConsensus means a partial match only: with 2 of 3 columns matching it is true and the
        // value comes from the first matching column, while all matching counts as unanimous and
        // none matching leaves the value null.
        var hasConsensus = matching.Count > 0 && matching.Count < total;
        var unanimous = matching.Count == total;

        string? consensusValue = null;
        if (unanimous)
            consensusValue = values.Count > 0 ? values[0] : null;
        else if (hasConsensus)
            consensusValue = values[matching[0]];

        var absentCount = outlierColumns.Count(i => values[i] is null);

        IReadOnlyList<ConsensusOutlier> outliers;
        if (!unanimous)
        {
            outliers =
            [
                .. outlierColumns.Select(i => new ConsensusOutlier(
                    i,
                    i < columns.Count ? Trim(columns[i].Name, 200) ?? "" : "",
                    Trim(values[i], 200),
                    values[i] is null)),
            ];
        }
        else
        {
            outliers = Array.Empty<ConsensusOutlier>();
        }

        // The predicate runs on every non-null value, matching ones included, and stops at the
        // first true.
        var likelyWrong = isLikelyWrong is not null
            && values.Where(v => v is not null).Any(v => isLikelyWrong(row, v!));

        return new AttributeConsensus(
            row.AttributeTypeId,
            row.AttributeName,
            Trim(row.DisplayName, 200),
            Trim(row.NodePath, 1000),
            Trim(consensusValue, 200),
            matching.Count,
            total,
            absentCount,
            outliers,
            hasConsensus,
            likelyWrong);
    }

    public static IReadOnlyList<AttributeConsensus> RankAll(
        WebComparisonResult result,
        Func<WebAttributeRow, string, bool>? isLikelyWrong = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        return
        [
            .. result.AllRows
                .Where(r => r.IsDifferent)
                .Select(r => Rollup(r, result.Columns, isLikelyWrong))
                .OrderBy(Rank)
                .ThenBy(c => c.DisplayName ?? c.AttributeName, StringComparer.OrdinalIgnoreCase),
        ];
    }

    public static int Rank(AttributeConsensus consensus)
    {
        ArgumentNullException.ThrowIfNull(consensus);

        // Likely-wrong rows sort first, then partial consensus by outlier share, then rows without
        // consensus near the end. Example: 1 outlier of 4 gives 0.25 × 1000 = 250, so the rank is
        // 251. A unanimous row also has HasConsensus false and lands with the no-consensus rows.
        if (consensus.IsLikelyWrong)
            return 0;
        if (!consensus.HasConsensus)
            return int.MaxValue - 1;

        var outlierShare = (double)consensus.OutlierCount / consensus.TotalCount;
        return 1 + (int)Math.Round(outlierShare * 1000d);
    }

    public static string DescribeConsensus(WebComparisonResult result, IReadOnlyList<AttributeConsensus> ranked)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(ranked);

        var columnCount = result.Columns.Count;
        var differences = result.DifferenceCount;
        // Falls back to TotalAttributes when AttributesConsidered is zero or negative.
        var considered = result.AttributesConsidered > 0 ? result.AttributesConsidered : result.TotalAttributes;

        if (differences == 0)
            return $"All {considered:N0} attributes match across the {columnCount:N0} selected.";

        var summary = $"{differences:N0} of {considered:N0} attributes differ across the {columnCount:N0} selected.";
        var worst = ranked.Count > 0 ? ranked[0] : null;
        return worst is not null ? summary + " Worst: " + DescribeWorst(worst) : summary;
    }

    private static string DescribeWorst(AttributeConsensus worst)
    {
        var name = worst.DisplayName is { Length: > 0 } displayName ? displayName : worst.AttributeName;
        var outlierCount = worst.OutlierCount;

        // When every outlier is an absent cell, the attribute is reported as missing rather than
        // differing.
        if (outlierCount > 0 && worst.AbsentCount == outlierCount)
            return $"{name} is missing on {outlierCount:N0} of {worst.TotalCount:N0}";

        var present = worst.Outliers.FirstOrDefault(o => !o.IsAbsent);
        // A concrete value is named only when a consensus exists and some outlier has a non-empty
        // value.
        if (worst.HasConsensus && present?.Value is { Length: > 0 } value)
            return $"{name} is {value} for {outlierCount:N0} of {worst.TotalCount:N0}";

        return $"{name} differs on {outlierCount:N0} of {worst.TotalCount:N0}";
    }

    /// <summary>
    /// Keeps the first max UTF-16 chars. Null and shorter strings come back unchanged.
    /// </summary>
    private static string? Trim(string? value, int max)
        => value is not null && value.Length > max ? value[..max] : value;
}

using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Classifies one cross-environment row's values per environment for the comparison UI.
/// </summary>
/// <remarks>
/// <para>
/// Only the two sequence diff types are classified; for every other diff type each cell is <see cref="CompareCellState.None" />.
/// </para>
/// <para>
/// Values are grouped by equality: NULLs group only with each other, numbers within the tolerance match, and otherwise <c>CompareService.ValuesEqual</c> decides.
/// When exactly one group is the largest and it does not cover every value, its members are <see cref="CompareCellState.None" />.
/// Every other cell is <see cref="CompareCellState.Difference" /> when NULL and <see cref="CompareCellState.Neutral" /> otherwise.
/// </para>
/// </remarks>
internal static class CompareCellClassifier
{
    /// <summary>Returns a per-cell state aligned with <paramref name="values" />, where NULL is passed as a null string.</summary>
    /// <param name="values">One string per requested environment, ordered as <c>CompareColumns</c>, with null for NULL or a missing schema.</param>
    /// <param name="dataType">Backend data type, passed to <see cref="CompareService.ValuesEqual" />.</param>
    /// <param name="diffType">Per-row strategy; only the sequence types are classified.</param>
    /// <param name="tolerancePercent">Percentage tolerance for numeric values; null leaves the comparison to <see cref="CompareService.ValuesEqual" />.</param>
    internal static List<CompareCellState> Classify(IReadOnlyList<string?> values, string? dataType, DiffType diffType, double? tolerancePercent)
    {
        var states = new List<CompareCellState>(values.Count);

        if (values.Count == 0)
        {
            return states;
        }

        if (diffType != DiffType.Sequence && diffType != DiffType.SequenceWithNulls)
        {
            for (var i = 0; i < values.Count; i++)
            {
                states.Add(CompareCellState.None);
            }

            return states;
        }

        var groups = new List<List<int>>();
        for (var i = 0; i < values.Count; i++)
        {
            var matched = false;
            foreach (var group in groups)
            {
                // Each value is compared only with a group's first member, so grouping is not
                // transitive. With tolerance, A~B and B~C can still put C in its own group.
                if (SameValue(values[group[0]], values[i], dataType, tolerancePercent))
                {
                    group.Add(i);
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                // Groups are numbered in order of first appearance.
                groups.Add([i]);
            }
        }

        // Max is safe here because values is non-empty, so at least one group exists.
        var largest = groups.Max(g => g.Count);
        var majorities = groups.Count(g => g.Count == largest);
        // A tie for the largest group means there is no majority, so every cell falls through to
        // Neutral or Difference.
        var majority = majorities == 1 ? groups.First(g => g.Count == largest) : null;

        // When all values agree there is nothing to highlight. Clearing the majority marks every
        // cell Neutral, or Difference when all are NULL.
        if (majority is not null && majority.Count == values.Count)
        {
            majority = null;
        }

        for (var i = 0; i < values.Count; i++)
        {
            states.Add(majority?.Contains(i) == true ? CompareCellState.None
                : values[i] is null ? CompareCellState.Difference
                : CompareCellState.Neutral);
        }

        return states;
    }

    /// <summary>Compares two cell values: NULLs match only each other, numbers within the tolerance match, and otherwise <see cref="CompareService.ValuesEqual" /> decides.</summary>
    private static bool SameValue(string? a, string? b, string? dataType, double? tolerancePercent)
    {
        if (a is null || b is null)
        {
            // Two NULLs count as equal, so several NULL environments can form the majority and
            // show as None.
            return a is null && b is null;
        }

        if (tolerancePercent is not null)
        {
            // A tolerance miss still falls through to ValuesEqual, so numbers that fail the
            // percentage check can still match on exact equality.
            if (WithinTolerance(a, b, tolerancePercent.Value))
            {
                return true;
            }
        }

        return CompareService.ValuesEqual(a, b, dataType);
    }

    /// <summary>Returns whether two numeric renderings differ by at most the given percentage of the larger magnitude; false when either is not a number.</summary>
    private static bool WithinTolerance(string a, string b, double tolerancePercent)
    {
        // Parsing uses the invariant culture, so "1,5" is read with the comma as a thousands
        // separator, not as a decimal point.
        if (!double.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var left)
            || !double.TryParse(b, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var right))
        {
            return false;
        }

        // Scaling by the larger magnitude makes the check symmetric. For example, 100 and 102 at
        // 2% give 2 <= 2.04, so they match. If both values are 0, only an exact 0 difference
        // passes.
        var magnitude = Math.Max(Math.Abs(left), Math.Abs(right));
        return Math.Abs(left - right) <= magnitude * (tolerancePercent / 100.0);
    }
}

/*
 * Flags an optimiser index suggestion when an existing index on the same table already leads on
 * the suggestion's equality columns, so that a second, near-identical index need not be created.
 * The optional set of index children is read once; the suggested ones are then checked against the
 * full list, which includes the suggestions themselves. For each match, the columns the existing
 * index already carries are compared with the columns the suggestion wants. The result is one of
 * three cases: already served, not widenable, or widen. Each produces a result with findings, a
 * tooltip and a side-by-side comparison action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Reports optimiser index suggestions whose equality columns already lead an existing index on the table,
/// and whether the columns the suggestion still wants can be added to that index rather than creating a
/// second, near-identical one.
/// </summary>
public sealed class SuggestedIndexCoveredByExistingCheck : IAdvancedCheck
{
    /// <summary>
    /// The widen case is ranked above the plain served case. After the int cast below, these are 12
    /// and 8.
    /// </summary>
    private const double ServedSeverity = 8.0;
    private const double WidenSeverity = 12.0;

    public string CheckTypeName => "db.mssql.suggested_index_covered_by_existing";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var outputs = new List<CheckResult>();

        var indexes = targetResource.ChildrenOfType("db.mssql.database.table.index").ToList();
        // The GetBool result is compared with true, so an index with no is_suggested value counts
        // as not suggested.
        var suggestions = indexes.Where(ix => ix.GetBool("db.mssql.database.table.index.is_suggested") == true).ToList();

        if (suggestions.Count == 0)
            return outputs;

        foreach (var suggestion in suggestions)
        {
            // A suggestion with no equality columns has nothing to match an existing index's
            // leading keys against, so it is skipped.
            var equality = SuggestedIndexCheck.SuggestedEqualityColumns(suggestion);
            if (equality.Length == 0)
                continue;

            // The search covers every index child. A null result means no index leads on these
            // columns, and no result is produced.
            var existing = SuggestedIndexCheck.FindIndexLeadingOn(indexes, equality);
            if (existing is null)
                continue;

            var wanted = SuggestedIndexCheck.SuggestedIncludedColumns(suggestion);
            var carriedKeys = IndexColumns.Parse(existing.GetAttribute("db.mssql.database.table.index.key_columns"));
            var carriedIncluded = IndexColumns.Parse(existing.GetAttribute("db.mssql.database.table.index.included_columns"));

            // Keys and included columns are merged because a column carried in either position
            // serves the suggestion. Matching ignores case. For example, existing keys [X] and
            // included [A], with wanted A, b, C, give carried {X, A} and missing b, C.
            var carried = new HashSet<string>(carriedKeys.Concat(carriedIncluded), StringComparer.OrdinalIgnoreCase);
            var missing = wanted.Where(column => !carried.Contains(column)).ToList();

            // Whether the existing index can take more included columns is decided by the shared
            // helper. The not-widenable findings below attribute this to the index being
            // clustered, or to a primary key or unique constraint.
            var widenable = SuggestedIndexCheck.CanTakeMoreIncludedColumns(existing);
            var wholly = missing.Count == 0;
            // Widening is proposed only when columns are missing and the index can take them. Full
            // coverage wins even when the index is not widenable.
            var widen = widenable && !wholly;

            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = suggestion.FullPath,
                Severity = (int)(widen ? WidenSeverity : ServedSeverity),
                Inactive = false,
                Foreground = Color.White,
                Background = widen
                    ? Color.FromArgb(240, 84, 30)
                    : Color.FromArgb(99, 192, 223)
            };

            var existingKind = DescribeIndex(existing);

            // The not-widenable case also uses the "already served" wording, even though missing
            // columns exist. The findings carry the distinction.
            result.AddOutputText(widen
                ? $"Index suggestion is better met by widening [{existing.Name}]."
                : $"Index suggestion is already served by {existingKind} [{existing.Name}].");

            result.AddFinding("Suggested equality columns: " + string.Join(", ", equality));
            result.AddFinding($"Existing index leading on the same columns: [{existing.Name}] ({existingKind})");

            if (carriedIncluded.Length > 0)
                result.AddFinding("[" + existing.Name + "] already includes: " + string.Join(", ", carriedIncluded));

            // The three branches match the tooltip below. Full coverage is tested first, then the
            // inability to widen, and only then the widening advice.
            if (wholly)
            {
                result.AddFinding("The existing index already carries everything the suggestion asks for, so no change is needed — the optimiser's suggestion is redundant here.");
            }
            else if (!widenable)
            {
                result.AddFinding("Columns the suggestion wants that [" + existing.Name + "] lacks: " + string.Join(", ", missing));
                // Any non-widenable index that is not clustered (type_id 1) gets the constraint
                // explanation.
                result.AddFinding(existing.GetInt("db.mssql.database.table.index.type_id") == 1
                    ? "This is the clustered index, which already contains every column in the table — there is nothing to add, and it must not be recreated as non-clustered."
                    : "This index belongs to a primary key or unique constraint, so included columns cannot be added to it (CREATE INDEX ... WITH DROP_EXISTING fails with error 1907). Alter the constraint, or accept the suggestion as a separate index.");
            }
            else
            {
                result.AddFinding("Columns to add to [" + existing.Name + "]: " + string.Join(", ", missing));
                result.AddFinding("Creating the suggested index as-is would leave two near-identical indexes on this table, both maintained on every write. Widening the existing one gets the same read benefit for none of the extra write cost.");
                result.AddFinding("Script the existing index out before recreating it: adding included columns needs CREATE INDEX ... WITH (DROP_EXISTING = ON), and a hand-written version silently loses the filegroup or partition scheme it sits on (the platform does not collect those, so it cannot generate the statement safely). Its data compression is shown in the comparison so you can restate it.");
            }

            // The ternary keeps the same precedence as the findings: wholly, then widen, otherwise
            // "cannot be widened".
            result.OutputTooltip =
                $"Suggestion equality: {string.Join(", ", equality)}\r\n" +
                $"Existing index: [{existing.Name}] ({existingKind})\r\n" +
                (wholly ? "Already covered — no change needed." :
                 widen ? "Add to it: " + string.Join(", ", missing) :
                 "Cannot be widened — see findings.");

            var existingComparison = IndexComparison.Build(existing, "Existing index");
            // When widening, the right-hand side is the existing index plus the missing columns.
            // Otherwise it is the suggestion itself, which is compared against the existing index.
            var widened = widen
                ? IndexComparison.Widened(existingComparison, missing)
                : IndexComparison.FromSuggestion(suggestion, "Suggested index", "(proposed)");
            if (widen)
                widened.Title = "Proposed (widened)";

            result.Actions.Add(IndexComparison.Action("Compare Indexes", existingComparison, widened));

            outputs.Add(result);
        }

        return outputs;
    }

    /// <summary>
    /// The checks run in a fixed order, so a clustered primary key is described as the clustered
    /// index. A null flag from GetBool falls through as false.
    /// </summary>
    private static string DescribeIndex(IResourceNode index)
    {
        if (index.GetInt("db.mssql.database.table.index.type_id") == 1)
            return "the clustered index";
        if (index.GetBool("db.mssql.database.table.index.is_primary_key") == true)
            return "a primary key index";
        if (index.GetBool("db.mssql.database.table.index.is_unique_constraint") == true)
            return "a unique constraint index";
        return "a non-clustered index";
    }
}

/*
 * Finds redundant indexes by grouping the candidates from IndexRedundancy.Candidates on their key
 * columns with sort direction and on their filter predicate, both compared case-insensitively. In
 * each group of two or more, the first index in keeper-preference order is kept. Each other index
 * is reported only if it may be dropped at all, the keeper covers it and the keeper preserves its
 * uniqueness. BuildResult turns each such pair into a CheckResult on the duplicate, with a drop
 * script and a side-by-side comparison action, and KeeperReason explains why the keeper won.
 */
using System.Collections.Generic;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;
using static prineVio.Checks.Advanced.IndexRedundancy;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects indexes that duplicate another index on the same table: identical key
/// columns, identical sort direction and an identical filter predicate, where the kept index
/// covers the other. Duplicates waste storage and slow down writes while providing no query benefit.
/// </summary>
/// <remarks>
/// The shared reasoning, and the guards against the cases where removing an "identical" index would
/// change behaviour, live in <see cref="IndexRedundancy"/>.
/// </remarks>
public sealed class DuplicateIndexCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.duplicate_indexes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();
        var indexes = Candidates(targetResource);
        // Fewer than two candidates cannot form a duplicate pair, so grouping is skipped.
        if (indexes.Count < 2)
            return findings;

        // An unfiltered index gets a null filter. A filtered one gets its trimmed predicate, or an
        // empty string if the predicate is null. So filtered and unfiltered indexes never share a
        // group, even when their keys are equal.
        var classes = indexes.GroupBy(i => (
            Keys: string.Join(",", i.KeysWithDirection).ToUpperInvariant(),
            Filter: i.HasFilter ? (i.FilterDefinition ?? string.Empty).Trim().ToUpperInvariant() : null));
        foreach (var group in classes)
        {
            var duplicates = group.ToList();
            if (duplicates.Count < 2)
                continue;

            // Each candidate is compared with the keeper only, not with the other candidates, so a
            // group of three yields at most two findings, both naming the same keeper.
            var ordered = ByKeeperPreference(duplicates).ToList();
            var keeper = ordered[0];
            for (var j = 1; j < ordered.Count; j++)
            {
                var candidate = ordered[j];
                // Indexes that IndexRedundancy rules out entirely are skipped before the coverage
                // and uniqueness tests.
                if (CanNeverBeDropped(candidate))
                    continue;
                if (!Covers(keeper, candidate) || !PreservesUniqueness(keeper, candidate))
                    continue;

                findings.Add(BuildResult(checkType, keeper, candidate));
            }
        }

        return findings;
    }

    private static CheckResult BuildResult(CheckType checkType, IndexFacts keeper, IndexFacts duplicate)
    {
        var result = new CheckResult(checkType)
        {
            ResourceId = duplicate.Node.ResourceId,
            ResourceName = duplicate.Name,
            ObjectIdentifier = duplicate.Node.FullPath,
            Severity = 16,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(240, 84, 30),
        };

        var keyCols = string.Join(", ", duplicate.KeysWithDirection);

        result.AddOutputText($"Duplicate of [{keeper.Name}].");
        result.AddFinding($"This index: [{duplicate.Name}]");
        result.AddFinding($"Duplicate of: [{keeper.Name}]");
        result.AddFinding($"Key columns: {keyCols}");
        if (duplicate.Includes.Length > 0)
            result.AddFinding($"Included columns: {string.Join(", ", duplicate.Includes)}");
        result.AddFinding(KeeperReason(keeper, duplicate));
        result.AddFinding("Duplicate indexes waste storage and slow down write operations.");

        // The reclaimable-space finding is added only when IndexSpace returns one.
        var reclaimable = IndexSpace.ReclaimableFinding(duplicate.Node);
        if (reclaimable != null)
            result.AddFinding(reclaimable);
        if (duplicate.IsUniqueConstraint)
            result.AddFinding(
                $"[{duplicate.Name}] backs a unique constraint, so the script drops the constraint " +
                $"rather than the index — [{keeper.Name}] still enforces uniqueness on these columns.");

        result.OutputTooltip = $"Index: [{duplicate.Name}]\r\n" +
            $"Duplicate of: [{keeper.Name}]\r\n" +
            $"Key columns: {keyCols}" +
            (duplicate.Includes.Length > 0 ? $"\r\nIncluded: {string.Join(", ", duplicate.Includes)}" : "");

        result.Script = AdvancedSqlContext.DropIndex(duplicate.Node);

        // The comparison lists the keeper labelled Keep first and the duplicate labelled Drop
        // second.
        result.Actions.Add(IndexComparison.Action("Compare Indexes", new[]
        {
            IndexComparison.Build(keeper.Node, "Keep"),
            IndexComparison.Build(duplicate.Node, "Drop"),
        }));

        return result;
    }

    /// <summary>
    /// The tests run in order and the first match wins: clustered, then primary key, then a unique
    /// constraint or uniqueness the duplicate lacks, then more columns. For example, two unique
    /// indexes with equal column counts fall through to the last message.
    /// </summary>
    private static string KeeperReason(IndexFacts keeper, IndexFacts duplicate)
    {
        if (keeper.IsClustered)
            return $"[{keeper.Name}] is the clustered index, so it is the one to keep.";
        if (keeper.IsPrimaryKey)
            return $"[{keeper.Name}] backs the primary key, so it is the one to keep.";
        if (keeper.IsUniqueConstraint && !duplicate.IsUniqueConstraint)
            return $"[{keeper.Name}] backs a unique constraint, so it is the one to keep.";
        if (keeper.IsUnique && !duplicate.IsUnique)
            return $"[{keeper.Name}] enforces uniqueness, so it is the one to keep.";
        if (keeper.ColumnCount > duplicate.ColumnCount)
            return $"[{keeper.Name}] covers more columns, so it is the one to keep.";
        return $"[{keeper.Name}] is the older index (lower index_id), so it is the one to keep.";
    }
}

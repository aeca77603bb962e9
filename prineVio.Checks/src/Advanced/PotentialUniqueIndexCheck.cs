using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects non-unique indexes whose key columns are already unique-enforced by another index.
/// Such indexes can safely be marked as unique, which improves query optimization
/// (cardinality estimation, range seeks) and catches data integrity issues.
/// </summary>
/// <remarks>
/// An index qualifies when the key columns of an enforced, non-filtered unique index are a
/// subset of its own key columns.
/// </remarks>
public sealed class PotentialUniqueIndexCheck : IAdvancedCheck
{
    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    public string CheckTypeName => "db.mssql.potential_unique_index";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var indexes = IndexRedundancy.Candidates(targetResource);

        // A single index cannot be proved unique by another index, so at least two are needed.
        if (indexes.Count < 2)
        {
            return results;
        }

        // (index name, key columns, key columns as a set) for every enforced (unique, non-filtered) index.
        var uniqueIndexes = indexes
            .Where(ix => IndexRedundancy.EnforcesAConstraint(in ix) && !ix.HasFilter)
            .Select(ix => (ix.Name, ix.Keys, set: new HashSet<string>(ix.Keys, StringComparer.OrdinalIgnoreCase)))
            .ToList();

        if (uniqueIndexes.Count == 0)
        {
            return results;
        }

        foreach (var index in indexes)
        {
            // Indexes that already enforce a constraint are never reported, so an index can never
            // serve as its own proof.
            if (IndexRedundancy.EnforcesAConstraint(in index))
            {
                continue;
            }

            var candidateSet = new HashSet<string>(index.Keys, StringComparer.OrdinalIgnoreCase);

            // The subset test ignores column order. For example, a unique index on (A) proves (B,
            // A). The first match is used.
            var proof = uniqueIndexes.FirstOrDefault(p => p.set.IsSubsetOf(candidateSet));

            // When nothing matches, the default tuple has a null Name.
            if (proof.Name is null)
            {
                continue;
            }

            var columns = string.Join(", ", index.Keys);

            var result = new CheckResult(checkType)
            {
                ResourceId = index.Node.ResourceId,
                ResourceName = index.Name,
                ObjectIdentifier = index.Node.FullPath,
                Severity = 8,
                Inactive = false,
                Foreground = Color.White,
                Background = ColorTranslator.FromHtml("#63C0DF")
            };

            result.AddOutputText($"Index [{index.Name}] could be made unique.");

            result.AddFinding($"Index: [{index.Name}]");

            result.AddFinding($"Key columns: {columns}");

            result.AddFinding(
                $"Columns {string.Join(", ", proof.Keys)} are already unique on this table " +
                $"(enforced by [{proof.Name}]), so this index's key can never repeat either.");

            result.AddFinding("Making this index unique improves query optimizer cardinality estimates.");

            result.OutputTooltip =
                $"Index: [{index.Name}]\r\n" +
                $"Key columns: {columns}\r\n\r\n" +
                "Marking as unique enables the optimizer to produce better estimates and enforces data integrity.";

            results.Add(result);
        }

        return results;
    }
}

using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags a standalone unique index that duplicates the enforcement of a unique
/// constraint or a primary key.
///
/// A unique constraint is, physically, a unique index. So a standalone unique
/// index on the same keys stores and maintains every key twice on every write
/// while enforcing nothing the constraint does not already enforce.
///
/// A duplicate index is flagged even when it includes columns the constraint's
/// index does not carry. Those extra columns still protect read performance, so
/// messaging and severity vary with them.
/// </summary>
public sealed class UniqueConstraintDuplicatedByIndexCheck : IAdvancedCheck
{
    public string CheckTypeName { get; } = "db.mssql.unique_constraint_duplicated_by_index";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var indexes = targetResource.ChildrenOfType("db.mssql.database.table.index")
            .Where(ix => ix.GetBool("db.mssql.database.table.index.is_suggested") != true)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.is_disabled") != true)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.is_hypothetical") != true)
            .Where(ix => ix.GetBool("db.mssql.database.table.index.has_filter") != true)
            .Select(ix => (
                Resource: ix,
                Keys: IndexColumns.Parse(ix.GetAttribute("db.mssql.database.table.index.key_columns")),
                Includes: IndexColumns.Parse(ix.GetAttribute("db.mssql.database.table.index.included_columns")),
                ConstraintBacked: ix.GetBool("db.mssql.database.table.index.is_unique_constraint") == true
                    || ix.GetBool("db.mssql.database.table.index.is_primary_key") == true,
                IsUnique: ix.GetBool("db.mssql.database.table.index.is_unique") == true,
                Clustered: ix.GetInt("db.mssql.database.table.index.type_id") == 1))
            .Where(x => x.Keys.Length > 0)
            .ToList();

        // When no constraint or primary key index exists, nothing can be duplicated, so the table
        // yields no results.
        var constraintBacked = indexes.Where(x => x.ConstraintBacked).ToList();
        if (constraintBacked.Count == 0)
        {
            return results;
        }

        foreach (var index in indexes)
        {
            // Only standalone unique indexes that can actually be dropped.
            if (!index.IsUnique || index.ConstraintBacked || IndexRedundancy.CannotBeDropped(index.Resource))
            {
                continue;
            }

            // The backing index of the constraint this one duplicates: the same
            // number of keys, and the same leading set.
            // Carried columns (keys + includes) decide whether anything is lost.
            var match = constraintBacked.FirstOrDefault(c =>
                c.Keys.Length == index.Keys.Length && IndexColumns.LeadingSetMatches(c.Keys, index.Keys));

            // FirstOrDefault on a tuple returns a default tuple whose Resource is null, and that
            // null is how a missing match shows up.
            if (match.Resource is null)
            {
                continue;
            }

            var constraintCarries = new HashSet<string>(
                match.Keys.Concat(match.Includes), StringComparer.OrdinalIgnoreCase);

            // Includes the constraint's index does not carry. A clustered
            // constraint index physically carries every column, so only
            // nonclustered backers can lose a covering set.
            var constraintClustered = match.Clustered;
            // A standalone index with no included columns always yields an empty lost list, so it
            // always gets a drop script.
            var lostIncludes = constraintClustered
                ? new List<string>()
                : index.Includes.Where(c => !constraintCarries.Contains(c)).ToList();
            var hasLostColumns = lostIncludes.Count > 0;

            var result = new CheckResult(checkType)
            {
                ResourceId = index.Resource.ResourceId,
                ResourceName = index.Resource.Name,
                ObjectIdentifier = index.Resource.FullPath,
                Severity = hasLostColumns ? 8 : 12,
                Inactive = false,
                Foreground = Color.White,
                Background = hasLostColumns
                    ? Color.FromArgb(99, 192, 223)
                    : Color.FromArgb(240, 84, 30)
            };

            result.AddOutputText(hasLostColumns
                ? $"Unique index [{index.Resource.Name}] duplicates a constraint's uniqueness, but also covers more."
                : $"Unique index [{index.Resource.Name}] duplicates a constraint's index.");
            result.AddFinding($"This index: [{index.Resource.Name}] — keys: {string.Join(", ", index.Keys)}");
            result.AddFinding($"Already enforced by: [{match.Resource.Name}] (a unique constraint or primary key)");
            result.AddFinding("The constraint is enforced by its own index, so uniqueness on these columns is stored and maintained twice for one guarantee.");

            if (!hasLostColumns)
            {
                if (constraintClustered && index.Includes.Length > 0)
                {
                    result.AddFinding(
                        $"[{match.Resource.Name}] is the clustered index, so its rows already carry " +
                        $"this index's included columns ({string.Join(", ", index.Includes)}) — " +
                        "nothing covered here is lost.");
                }

                result.AddFinding("Drop the standalone index, not the constraint — the constraint is part of the declared schema and dropping it changes what the database enforces.");

                result.Script = AdvancedSqlContext.DropIndex(index.Resource);
            }
            else
            {
                // In this branch no script is set, so the result offers findings and the compare
                // action but no drop.
                result.AddFinding($"But it includes columns the constraint's index does not: {string.Join(", ", lostIncludes)}. Dropping it would remove that covering benefit and turn covered queries into key lookups, so this is not a plain drop.");
                result.AddFinding("Either leave it, or move those included columns onto the constraint's index first and then drop this one. No script is offered, because the safe order depends on which queries rely on the covering.");
            }

            var wasted = IndexSpace.ReclaimableFinding(index.Resource);
            if (wasted is not null)
            {
                result.AddFinding(wasted);
            }

            result.OutputTooltip =
                $"Index: [{index.Resource.Name}]\r\n" +
                $"Duplicates: [{match.Resource.Name}]\r\n" +
                $"Keys: {string.Join(", ", index.Keys)}\r\n" +
                (!hasLostColumns ? "" : $"Extra includes: {string.Join(", ", lostIncludes)}\r\n") +
                "\r\n" +
                (!hasLostColumns
                    ? "Dropping the standalone index leaves the constraint enforcing uniqueness."
                    : "Dropping it would also lose its covering columns — see findings.");

            // The constraint's index goes on the left and the standalone index
            // on the right. Labels say only which is which.
            result.Actions.Add(IndexComparison.Action("Compare Indexes",
                IndexComparison.Build(match.Resource, hasLostColumns ? "Constraint's index" : "Keep"),
                IndexComparison.Build(index.Resource, hasLostColumns ? "Standalone index" : "Drop")));

            results.Add(result);
        }

        return results;
    }
}

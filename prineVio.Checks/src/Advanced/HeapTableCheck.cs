using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Reports a user table stored as a heap: its rows carry an index, but there is no clustered index.
/// </summary>
/// <remarks>
/// A heap is not always wrong. A staging table that is only ever bulk-loaded and then read in full
/// gains little from a clustered key, and the extra work of maintaining one would be pure cost. But a
/// heap is the <i>default</i>, so in a mature schema where most tables are clustered one that is not
/// is almost always a holdover from how the table was created rather than a decision.
/// </remarks>
public sealed class HeapTableCheck : IAdvancedCheck
{
	public string CheckTypeName => "db.mssql.tbl_no_clustered_index";

	/// <summary>
	/// Findings for every qualifying table on the instance, excluding system databases.
	/// </summary>
	public IReadOnlyList<CheckResult> Run(
		CheckType checkType,
		IResourceNode serverResource,
		IResourceNode targetResource)
	{
		var findings = new List<CheckResult>();

		foreach (IResourceNode databaseNode in targetResource.ChildrenOfType("db.mssql.database"))
		{
			if (IsSystemDb(databaseNode.Name))
				continue;

			foreach (IResourceNode tableNode in databaseNode.ChildrenOfType("db.mssql.database.table"))
			{
				// ToList once, enumerated twice.

				List<IResourceNode> indexes = tableNode.ChildrenOfType("db.mssql.database.table.index").ToList();
				// A table with no index children is skipped, so only tables that have indexes but
				// none clustered are reported, matching the class summary.
				if (indexes.Count == 0)
					continue;

				// Type id "1" is compared as a string against the collected attribute; any other
				// value or a missing attribute counts as not clustered.
				bool hasClusteredIndex = indexes.Any(
					ix => ix.GetAttribute("db.mssql.database.table.index.type_id") == "1");
				if (hasClusteredIndex)
					continue;

				// A missing row count is treated as zero, so uncollected or empty tables are
				// skipped rather than reported.
				long rows = tableNode.GetMetricLong("db.mssql.database.table.row_count")
					?? 0L;
				if (rows == 0)
					continue;

				// One result per table, keyed to the table node rather than to the database or the
				// instance.
				var result = new CheckResult(checkType)
				{
					ResourceId = tableNode.ResourceId,
					ResourceName = tableNode.Name,
					ObjectIdentifier = tableNode.FullPath,
					Severity = 16,
					Inactive = false,
					Foreground = Color.White,
					Background = Color.FromArgb(240, 84, 30) // RAG Amber
				};

				result.AddOutputText($"Heap table [{databaseNode.Name}].[{tableNode.Name}].");
				result.AddFinding($"Table: [{databaseNode.Name}].[{tableNode.Name}]");
				result.AddFinding($"Row count: {rows:N0}");
				result.AddFinding("No clustered index — data stored as a heap.");
				result.AddFinding(
					"Heap tables have poor I/O for range scans and prevent page reuse after deletes.");

				findings.Add(result);
			}
		}

		return findings;
	}

	private static bool IsSystemDb(string name)
		=> string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(name, "model", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase);
}

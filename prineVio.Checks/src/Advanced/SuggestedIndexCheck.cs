/*
 * For a table resource, reports each missing-index suggestion that no usable existing index
 * already serves by leading on the suggestion's equality columns. Each remaining suggestion
 * becomes a result carrying findings, a tooltip, a CREATE NONCLUSTERED INDEX script and a
 * comparison action. The script and the comparison take their index name from the same
 * ProposedIndexName call, built from the tenant naming settings parsed once per run. A table with
 * no suggestions yields an empty list.
 */
namespace prineVio.Checks.Advanced;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

public sealed class SuggestedIndexCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.table_suggested_indexes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();
        var naming = IndexNamingSettings.FromTenantSettingsJson(checkType.TenantSettingsJson);

        // Materialised because the list is filtered here and then scanned again by
        // FindIndexLeadingOn for every suggestion.
        var allIndexes = targetResource.ChildrenOfType("db.mssql.database.table.index").ToList();
        // The comparison with true treats a missing flag as not suggested.
        var suggested = allIndexes.Where(c => c.GetBool("db.mssql.database.table.index.is_suggested") == true)
            .ToList();
        if (suggested.Count == 0)
        {
            return results;
        }

        foreach (var suggestion in suggested)
        {
            // An existing index already leads on the suggested equality columns
            if (FindIndexLeadingOn(allIndexes, SuggestedEqualityColumns(suggestion)) is not null)
            {
                continue;
            }

            var equalityCols = suggestion.GetAttribute("db.mssql.database.table.index.suggested.equality_columns");
            var inequalityCols =
                suggestion.GetAttribute("db.mssql.database.table.index.suggested.inequality_columns");
            var includedCols = suggestion.GetAttribute("db.mssql.database.table.index.suggested.included_columns");
            var userSeeks = suggestion.GetMetricLong("db.mssql.database.table.index.suggested.user_seeks");
            var userScans = suggestion.GetMetricLong("db.mssql.database.table.index.suggested.user_scans");
            var avgCost = suggestion.GetLatestMetric("db.mssql.database.table.index.suggested.avg_total_user_cost");
            var avgImpact = suggestion.GetLatestMetric("db.mssql.database.table.index.suggested.avg_user_impact");
            // A missing estimate counts as 0. Any value above 100,000 gets severity 20; exactly
            // 100,000 or less gets 16.
            var estimatedImpact =
                suggestion.GetLatestMetric("db.mssql.database.table.index.suggested.estimated_impact") ?? 0;

            var result = new CheckResult(checkType)
            {
                ResourceId = suggestion.ResourceId,
                ResourceName = suggestion.Name,
                ObjectIdentifier = suggestion.FullPath,
                Severity = estimatedImpact > 100000 ? 20 : 16,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(240, 84, 30)
            };

            result.AddOutputText($"Missing index suggestion — estimated impact: {estimatedImpact:N0}.");

            if (!string.IsNullOrEmpty(equalityCols))
            {
                result.AddFinding($"Equality columns: {equalityCols}");
            }

            if (!string.IsNullOrEmpty(inequalityCols))
            {
                result.AddFinding($"Inequality columns: {inequalityCols}");
            }

            if (!string.IsNullOrEmpty(includedCols))
            {
                result.AddFinding($"Included columns: {includedCols}");
            }

            result.AddFinding($"Estimated impact: {estimatedImpact:N0}");
            // Seeks, scans, cost and impact appear only when the metric exists, unlike the
            // estimated impact, which is always shown.
            if (userSeeks is { } seeks)
            {
                result.AddFinding($"User seeks: {seeks:N0}");
            }

            if (userScans is { } scans)
            {
                result.AddFinding($"User scans: {scans:N0}");
            }

            if (avgCost is { } cost)
            {
                result.AddFinding($"Avg total user cost: {cost:N2}");
            }

            if (avgImpact is { } impact)
            {
                result.AddFinding($"Avg user impact: {impact:N1}%");
            }

            // What the CREATE INDEX would cost on this table
            var newCostFinding = IndexSpace.EstimatedCostFinding(targetResource,
                SplitColumns(equalityCols).Concat(SplitColumns(inequalityCols)),
                SplitColumns(includedCols));
            // The cost estimate can be null, in which case no finding is added.
            if (newCostFinding is not null)
            {
                result.AddFinding(newCostFinding);
            }

            // Only non-empty column lists get a line, each ending in CRLF, and the impact line is
            // always last.
            result.OutputTooltip = $"Missing index on [{targetResource.Name}]\r\n" +
                                   $"{(string.IsNullOrEmpty(equalityCols) ? "" : $"Equality: {equalityCols}\r\n")}" +
                                   $"{(string.IsNullOrEmpty(inequalityCols) ? "" : $"Inequality: {inequalityCols}\r\n")}" +
                                   $"{(string.IsNullOrEmpty(includedCols) ? "" : $"Include: {includedCols}\r\n")}" +
                                   $"Impact: {estimatedImpact:N0}";

            // The script is an empty string when the suggestion has neither equality nor
            // inequality columns.
            result.Script = BuildCreateIndexScript(naming, serverResource, targetResource,
                equalityCols, inequalityCols, includedCols);

            // What the suggested index orders and filters on, lined up against the indexes already on the table.
            result.Actions.Add(IndexComparison.Action("Suggested Index",
                IndexComparison.FromSuggestion(suggestion, "Proposed index",
                    ProposedIndexName(naming, targetResource.Name, equalityCols, inequalityCols, includedCols))));

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// These column helpers read the same attributes that Run reads, so other callers split them
    /// the same way.
    /// </summary>
    internal static string[] SuggestedEqualityColumns(IResourceNode suggestion)
    {
        return SplitColumns(suggestion.GetAttribute("db.mssql.database.table.index.suggested.equality_columns")).ToArray();
    }

    internal static string[] SuggestedIncludedColumns(IResourceNode suggestion)
    {
        return SplitColumns(suggestion.GetAttribute("db.mssql.database.table.index.suggested.included_columns")).ToArray();
    }

    /// <summary>
    /// Returns the first qualifying index, in enumeration order, whose key columns pass
    /// IndexColumns.LeadingSetMatches. Other suggestions are skipped, as are disabled, hypothetical
    /// and filtered indexes. An empty equality list matches nothing.
    /// </summary>
    internal static IResourceNode? FindIndexLeadingOn(IEnumerable<IResourceNode> indexes, string[] equality)
    {
        if (equality.Length == 0)
        {
            return null;
        }

        foreach (var index in indexes)
        {
            if (index.GetBool("db.mssql.database.table.index.is_suggested") is true)
            {
                continue;
            }

            if (index.GetBool("db.mssql.database.table.index.is_disabled") is true ||
                index.GetBool("db.mssql.database.table.index.is_hypothetical") is true || 
                index.GetBool("db.mssql.database.table.index.has_filter") is true)
            {
                continue;
            }

            var typeId = index.GetInt("db.mssql.database.table.index.type_id");
            // A null type_id is skipped as well, because it is neither 1 nor 2.
            if (typeId is not (1 or 2))
            {
                continue;
            }

            var keyColumns = IndexColumns.Parse(index.GetAttribute("db.mssql.database.table.index.key_columns"));
            if (IndexColumns.LeadingSetMatches(keyColumns, equality))
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// A null type_id gives false, and a missing primary-key or unique-constraint flag counts as
    /// not set.
    /// </summary>
    internal static bool CanTakeMoreIncludedColumns(IResourceNode index)
    {
        // The leaf row of a clustered index is the table itself, a heap has none, so only nonclustered indexes accept INCLUDE
        return index.GetInt("db.mssql.database.table.index.type_id") == 2 &&
               index.GetBool("db.mssql.database.table.index.is_primary_key") != true &&
               index.GetBool("db.mssql.database.table.index.is_unique_constraint") != true;
    }

    private static IEnumerable<string> SplitColumns(string? list)
    {
        return IndexColumns.ParseBracketed(list);
    }

    /// <summary>
    ///     The name the CREATE INDEX script uses, so the statement, the comparison panel and anything else that refers to
    ///     the proposed index all say the same thing. Asking the tenant's naming settings once and handing the answer to
    ///     everyone is what keeps those places from each deriving their own.
    /// </summary>
    private static string ProposedIndexName(IndexNamingSettings naming, string tableName,
        string? equalityCols, string? inequalityCols, string? includedCols)
    {
        // Equality columns come before inequality columns, so the key order matches the script's
        // ON clause.
        var keyColumns = SplitColumns(equalityCols).Concat(SplitColumns(inequalityCols)).ToList();
        // When the tenant settings give no name, a generated name with the "IX_" prefix is used.
        return naming.ProposedIndexName(tableName, keyColumns, SplitColumns(includedCols))
               ?? IndexComparison.GenerateIndexName("IX_", tableName, keyColumns, 3);
    }

    private static string BuildCreateIndexScript(IndexNamingSettings naming, IResourceNode serverResource,
        IResourceNode table, string? equalityCols, string? inequalityCols, string? includedCols)
    {
        var database = AdvancedSqlContext.GetDatabaseName(table);
        var schema = AdvancedSqlContext.GetSchemaName(table);
        var tableName = AdvancedSqlContext.GetTableName(table);
        var qualifiedTable = AdvancedSqlContext.QualifiedTable(schema, tableName);

        var keyColumns = SplitColumns(equalityCols)
            .Concat(SplitColumns(inequalityCols))
            .Select(AdvancedSqlContext.Bracket)
            .ToList();

        // Returning here, before the USE line is built, means a suggestion with only included
        // columns yields no statement at all.
        if (keyColumns.Count == 0)
        {
            return string.Empty;
        }

        var indexName = ProposedIndexName(naming, tableName, equalityCols, inequalityCols, includedCols);

        // The database switch comes first, so the CREATE runs in the table's own database.
        var script = AdvancedSqlContext.UseDatabase(database);

        script += $"CREATE NONCLUSTERED INDEX {AdvancedSqlContext.Bracket(indexName)}\r\n";
        script += $"ON {qualifiedTable} ({string.Join(", ", keyColumns)})\r\n";

        var include = SplitColumns(includedCols)
            .Select(AdvancedSqlContext.Bracket)
            .ToList();

        // The INCLUDE clause is omitted entirely when there are no included columns, instead of
        // emitting empty parentheses.
        if (include.Count > 0)
        {
            script += $"INCLUDE ({string.Join(", ", include)})\r\n";
        }

        // ONLINE is not exposed by every edition as an option on CREATE INDEX; drop it when the
        // connected instance reports a capability that says so.
        var options = SqlServerCapabilities.For(serverResource).OnlineIndexRebuild.Supported
            ? "ONLINE = ON, SORT_IN_TEMPDB = ON"
            : "SORT_IN_TEMPDB = ON";

        // Every script ends with GO, which closes the batch after the WITH options.
        script += $"WITH ({options});\r\nGO\r\n";

        return script;
    }
}

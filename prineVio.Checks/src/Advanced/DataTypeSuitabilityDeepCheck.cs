/*
 * Runs every deep column audit of a table through the shared rules and emits one recommendation
 * per flagged column, with no summary.
 */
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Data-type suitability — full audit over every row of a table.
/// </summary>
public sealed class DataTypeSuitabilityDeepCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.datatype.suitability.deep";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Reads the column_deep attribute set rather than the sampled set that the quick check
        // uses.
        var columns = DataTypeSuitabilityRules.ReadColumnAudits(targetResource, "db.mssql.database.table.column_deep").ToList();
        if (columns.Count == 0)
            return results;

        // If the database name can't be resolved, it falls back to the parent's name and then to
        // "?".
        var dbName = AdvancedSqlContext.GetDatabaseName(targetResource) ?? (targetResource.Parent?.Name ?? "?");
        var tableName = AdvancedSqlContext.GetTableName(targetResource);

        foreach (var col in columns)
        {
            var rec = DataTypeSuitabilityRules.Evaluate(col);
            if (rec is null) continue;

            results.Add(DataTypeAuditResultBuilder.BuildRecommendation(
                checkType, targetResource, dbName, tableName, col, rec));
        }

        return results;
    }
}

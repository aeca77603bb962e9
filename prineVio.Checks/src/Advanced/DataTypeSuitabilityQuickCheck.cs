/*
 * Evaluates the sampled column audits of one table and decides how much detail to report. It
 * records the largest sampled and total row counts seen across the columns and evaluates each
 * column through the shared rules. When there are recommendations and the largest sample is
 * positive but under 10000 rows, each recommendation becomes a full result with an ALTER script.
 * Otherwise a single summary result reports how many columns were flagged, with no script.
 */
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Data-type suitability — quick audit over a sample. Produces per-column
/// recommendations when the whole table was read, otherwise one summary.
/// </summary>
public sealed class DataTypeSuitabilityQuickCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.datatype.suitability.quick";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var columns = DataTypeSuitabilityRules.ReadColumnAudits(targetResource, "db.mssql.database.table.column").ToList();
        if (columns.Count == 0)
            return results;

        var recs = new List<(ColumnAudit Audit, TypeSuitabilityRecommendation Rec)>();
        long sampleRows = 0;
        long totalRows = 0;

        foreach (var col in columns)
        {
            // The largest values across all columns stand in for the table's row counts. Null
            // counts are skipped, so both stay 0 if no column reports one.
            if (col.SampledRows is { } s) sampleRows = Math.Max(sampleRows, s);
            if (col.TotalRows is { } t) totalRows = Math.Max(totalRows, t);

            var rec = DataTypeSuitabilityRules.Evaluate(col);
            if (rec is not null) recs.Add((col, rec));
        }

        // No recommendations → nothing to report.
        if (recs.Count == 0)
            return results;

        var dbName = AdvancedSqlContext.GetDatabaseName(targetResource) ?? (targetResource.Parent?.Name ?? "?");
        var tableName = AdvancedSqlContext.GetTableName(targetResource);

        // Sample below the row limit means every row was read — quick audit is authoritative.
        if (sampleRows > 0 && sampleRows < 10000)
        {
            foreach (var (col, rec) in recs)
            {
                results.Add(DataTypeAuditResultBuilder.BuildRecommendation(
                    checkType, targetResource, dbName, tableName, col, rec));
            }
            return results;
        }

        // Sample-based only — emit one informational summary
        // and defer to the deep audit for specifics.
        var colCount = recs.Count;
        // Example: 10000 sampled of 40000 total gives 25. Min caps the value at 100 when the
        // sample exceeds the total. A sample of exactly 10000, or of 0, also reaches this path.
        var coverage = totalRows > 0 && sampleRows > 0
            ? (int)Math.Round(Math.Min(1.0, (double)sampleRows / totalRows) * 100)
            : 0;
        // Without both counts the wording falls back to the fixed row limit, formatted with group
        // separators for the current culture.
        var scope = totalRows > 0 && sampleRows > 0
            ? $"A sample of {coverage}% of the rows on [{targetResource.Name}]"
            : $"A sample of up to {10000:N0} rows on [{targetResource.Name}]";

        // The summary is attached to the table itself rather than to any one column.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 8,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(99, 192, 223)
        };

        // colCount is the number of flagged columns, not the number of audited columns.
        result.AddOutputText($"{scope} suggests {colCount} column(s) may be over-specified.");
        result.AddFinding($"Columns flagged: {colCount}");
        // The wording follows the same condition as the coverage value, so a percentage is never
        // shown when it could not be computed.
        result.AddFinding(totalRows > 0 && sampleRows > 0
            ? $"Scanned {coverage}% of rows — run a deep scan to confirm and produce ALTER scripts."
            : "Deep audit recommended — a full-table scan will confirm and produce ALTER scripts.");
        result.OutputTooltip =
            $"Table: [{targetResource.Name}]\r\n" +
            $"Columns flagged: {colCount}\r\n\r\n" +
            "The sample did not reach every row, so a value past the sample may exceed the suggested smaller type. The quick audit therefore emits no ALTER scripts on a partial scan; a deep (full) scan produces the definitive recommendations.";

        results.Add(result);
        return results;
    }
}

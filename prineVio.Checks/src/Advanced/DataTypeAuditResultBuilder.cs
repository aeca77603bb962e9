/*
 * Turns one column's type recommendation into a CheckResult with display text, findings, a tooltip
 * and an ALTER COLUMN script for the recommended type. BuildRecommendation takes the database and
 * table names from its caller and uses AdvancedSqlContext to bracket and qualify identifiers in
 * the tooltip and script.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Builds the per-column output for data-type suitability rules.
/// Informational only — never auto-fixes. Shared by the quick and deep audits.
/// </summary>
internal static class DataTypeAuditResultBuilder
{
    public static CheckResult BuildRecommendation(
        CheckType checkType,
        IResourceNode targetResource,
        string dbName,
        string tableName,
        ColumnAudit col,
        TypeSuitabilityRecommendation rec)
    {
        // A column with no schema name is qualified as dbo in both the tooltip and the script.
        var schema = string.IsNullOrEmpty(col.SchemaName) ? "dbo" : col.SchemaName;

        // The column name is appended to the table's path, so each flagged column gets its own
        // identifier.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath + "/" + col.ColumnName,
            Severity = 8,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(99, 192, 223)
        };

        // The saving appears only when the rule computed one. For example, 4 gives " (saves ~4
        // byte(s)/row)"; with no value the suffix is empty.
        var saves = rec.BytesSavedPerRow is { } bytes ? $" (saves ~{bytes} byte(s)/row)" : string.Empty;
        result.AddOutputText($"[{col.ColumnName}] {rec.FromType} → {rec.ToType}{saves}");

        // The rule's own findings come first, and the reason is always added last.
        foreach (var finding in rec.Findings)
            result.AddFinding(finding);
        result.AddFinding(rec.Reason);

        result.OutputTooltip =
            $"Table: {AdvancedSqlContext.QualifiedTable(schema, tableName)}\r\n" +
            $"Column: {AdvancedSqlContext.Bracket(col.ColumnName)}\r\n" +
            $"Rule: {rec.Rule}\r\n\r\n" +
            rec.Reason;

        // Nullability is left as a comment for the user to fill in, because neither the audit nor
        // the recommendation carries it.
        result.Script =
            AdvancedSqlContext.UseDatabase(dbName) +
            "\r\n-- Test in a non-production environment first. Verify NULL/NOT NULL,\r\n" +
            "-- indexes, foreign keys, and dependent views before applying.\r\n" +
            "ALTER TABLE " + AdvancedSqlContext.QualifiedTable(schema, tableName) + "\r\n" +
            $"    ALTER COLUMN {AdvancedSqlContext.Bracket(col.ColumnName)} {rec.ToType} /* NULL | NOT NULL — verify */;\r\n" +
            "GO\r\n";

        return result;
    }
}

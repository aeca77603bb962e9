using System.Drawing;
using Desktop.Core;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced
{
    /// <summary>
    ///     Relational ON USER TABLE. Compares the table's logically deleted rows with its
    ///     compressed rows and flags the share that is deleted (stale, still occupying
    ///     scanned storage). Default thresholds: reorganise >= 10%, critical >= 30% —
    ///     overridable per check instance via CheckType.Thresholds (Warning / Critical).
    ///     Delta store is informational only — REORGANIZE can't move WRITABLE delta rows.
    ///     The fix is REORGANIZE WITH (COMPRESS_ALL_ROW_GROUPS = ON)
    ///     (see AdvancedSqlContext.ReorganizeIndexCompressAllRowGroups).
    /// </summary>
    public sealed class ColumnstoreDeletedRowsCheck : IAdvancedCheck
    {
        private const int ClusteredColumnStore = 5;
        private const int NonClusteredColumnStore = 6;
        private const string TypeIdAttr = "db.mssql.database.table.index.type_id";
        private const string TotalRowsMetric = "db.mssql.database.table.index.columnstore.total_rows";
        private const string DeletedRowsMetric = "db.mssql.database.table.index.columnstore.deleted_rows";
        private const string DeltaRowGroupCountMetric = "db.mssql.database.table.index.columnstore.delta_rowgroup_count";
        private const string DeltaRowCountMetric = "db.mssql.database.table.index.columnstore.delta_row_count";
        private const string CompressedRowGroupCountMetric = "db.mssql.database.table.index.columnstore.compressed_rowgroup_count";
        private const long MinimumCompressedRowGroupsToMerge = 2; // a single rowgroup has nothing to merge

        /// <summary>Reorganise picked up above this share of deleted compressed rows (default 10%).</summary>
        private const double DefaultWarningPercent = 10.0;

        /// <summary>Critical above this share of deleted compressed rows (default 30%).</summary>
        private const double DefaultCriticalPercent = 30.0;

        public string CheckTypeName => "db.mssql.columnstore_deleted_rows";

        public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
        {
            var results = new List<CheckResult>();
            // Only columnstore indexes (type_id 5 clustered, 6 nonclustered) carry the rowgroup
            // metrics read below; any other index type yields no result.
            if (targetResource.GetInt(TypeIdAttr) is not (ClusteredColumnStore or NonClusteredColumnStore))
            {
                return results;
            }

            var total = targetResource.GetMetricLong(TotalRowsMetric);
            var deleted = targetResource.GetMetricLong(DeletedRowsMetric);
            // A missing metric or a zero total returns early, so the percentage below never
            // divides by zero.
            if (total is not { } totalRows || deleted is not { } deletedRows || totalRows <= 0)
            {
                return results;
            }

            // A single compressed rowgroup has nothing for REORGANIZE ... COMPRESS_ALL_ROW_GROUPS
            // to merge. Skip outright.
            if (targetResource.GetMetricLong(CompressedRowGroupCountMetric) is not { } compressedRowGroups
                || compressedRowGroups < MinimumCompressedRowGroupsToMerge)
            {
                return results;
            }

            // Multiplying by 100.0 first forces double arithmetic; 3,000 deleted of 20,000 total
            // gives 15.0%.
            var percent = 100.0 * deletedRows / totalRows;
            // Thresholds from the check type override the defaults independently, so a Warning
            // override alone still uses 30% as critical.
            var warning = checkType.Thresholds?.Warning ?? DefaultWarningPercent;
            var critical = checkType.Thresholds?.Critical ?? DefaultCriticalPercent;
            // At exactly the warning threshold the table is flagged; the critical test below is
            // likewise inclusive.
            if (percent < warning)
            {
                return results;
            }
            var severe = percent >= critical;

            var result = new CheckResult(checkType)
            {
                ResourceId = targetResource.ResourceId,
                ResourceName = targetResource.Name,
                ObjectIdentifier = targetResource.FullPath,
                Severity = severe ? SeverityLevels.Critical : SeverityLevels.Warning,
                Inactive = false,
                Foreground = Color.White,
                Background = severe ? Color.FromArgb(207, 0, 15) : Color.FromArgb(240, 84, 30),
            };
            result.AddOutputText($"{percent:N1}% of rows in compressed rowgroups are deleted ({deletedRows:N0} of {totalRows:N0}).");
            result.AddFinding($"Deleted rows: {deletedRows:N0} of {totalRows:N0} in compressed rowgroups ({percent:N1}%).");
            result.AddFinding($"Reorganise above: {warning:N0}%; Critical above: {critical:N0}%.");

            // Non-actionable note about the delta store, only when it's actually present.
            // REORGANIZE ... COMPRESS_ALL_ROW_GROUPS can't move WRITABLE delta rows.
            if (targetResource.GetMetricLong(DeltaRowGroupCountMetric) is { } deltaRowGroups
                && deltaRowGroups > 0)
            {
                // A missing delta row count is shown as 0 rather than dropping the note, since the
                // rowgroup count already proved the delta store exists.
                var deltaRows = targetResource.GetMetricLong(DeltaRowCountMetric) ?? 0L;
                result.AddFinding(
                    $"Delta store: {deltaRows:N0} row(s) across {deltaRowGroups:N0} OPEN/CLOSED rowgroup(s) — " +
                    "a separate concern; not addressed by this reorganise.");
            }

            // The script is attached at either severity, because the same reorganise addresses
            // both.
            result.Script = AdvancedSqlContext.ReorganizeIndexCompressAllRowGroups(targetResource);
            result.OutputTooltip = $"Deleted rows: {deletedRows:N0}\r\n" +
                                   $"Total rows (compressed): {totalRows:N0}\r\n" +
                                   $"Deleted share: {percent:N1}%\r\n" +
                                   $"Reorganise above: {warning:N0}%\r\n" +
                                   $"Critical above: {critical:N0}%";
            results.Add(result);
            return results;
        }
    }
}

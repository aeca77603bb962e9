using System.Collections.Generic;
using System.Linq;
using Alvavan.Shared.Utility;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Size, and the page arithmetic behind an index's footprint. Index-cost
/// checks read it to phrase the finding as what deletion is actually worth,
/// rather than as an opinion about drop-candidate safety.
///
/// "Reclaimable" here means space given back to the filegroup, which is free
/// to the file system but leaves the underlying disk allocation in place
/// until someone shrinks the file — shrinking is a separate operational step
/// with its own cost, and this says so rather than implying the disk frees
/// itself.
/// </summary>
public static class IndexSpace
{
    /// <summary>
    /// These four keys are read from the index node and its table node, so they must match what the
    /// collector writes exactly.
    /// </summary>
    private const string SizeBytes = "db.mssql.database.table.index.size_bytes";
    private const string RowCount = "db.mssql.database.table.row_count";
    private const string ColumnType = "db.mssql.database.table.column";
    private const string MaxLength = "db.mssql.database.table.column.max_length";

    // SQL Server packs 8060 of an 8192-byte page for data: 132 bytes of every
    // page go to the row-offset array and page header, so widths are measured
    // against 8060, not 8192.
    private const int UsableBytesPerPage = 8060;
    private const int BytesPerPage = 8192;

    // Per-row bookkeeping not included in a declared column's own width.
    // Mean row length can run several bytes shorter than the declared maximum,
    // but never longer — so costs computed here are a ceiling, not an estimate
    // of real footprint.
    private const int AssumedRowOverheadBytes = 16;

    /// <summary>
    /// Null when no size was collected for this index; the value is reserved space, not used space.
    /// </summary>
    public static long? ReservedBytes(IResourceNode index)
        => index.GetMetricLong(SizeBytes);

    public static string Format(long bytes)
        => FileUtil.SizeToString(bytes);

    /// <summary>
    /// Null when the index has no recorded size, so callers can add the finding only when there is
    /// a number to show.
    /// </summary>
    public static string? ReclaimableFinding(IResourceNode index)
    {
        if (ReservedBytes(index) is not { } bytes)
            return null;

        // Not "free" — gives the pages back to the filegroup, which is reusable
        // without disk being returned to the file system. Turning that space into
        // actual disk freed is a separate shrink operation, and claiming otherwise
        // would overstate what dropping an index does.
        return $"Space reclaimed by dropping it: {Format(bytes)} reserved.";
    }

    /// <summary>
    /// A deliberately-wide ceiling on what an index <i>could</i> cost in storage —
    /// not a measured footprint. Uses declared max column widths and an assumed row
    /// overhead, so real rows are usually smaller; it exists to turn the vague
    /// "can represent significant cost" into a bounded number, not to predict exact
    /// disk use.
    /// </summary>
    /// <returns>Estimated bytes, or <c>null</c> when the table has no usable row count, no column widths, or a column whose width is unknown.</returns>
    public static long? EstimateBytes(
        IResourceNode table,
        IEnumerable<string> keyColumns,
        IEnumerable<string>? includedColumns = null)
    {
        // A missing, zero or negative row count gives no estimate, so empty tables never show a
        // cost.
        if (table.GetMetricLong(RowCount) is not { } rows || rows <= 0)
            return null;

        // Column names are matched case-insensitively. Duplicates keep the first entry's width, so
        // ToDictionary cannot throw on repeated names.
        var widthByName = table.ChildrenOfType(ColumnType)
                               .GroupBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase)
                               .ToDictionary(g => g.Key, g => g.First().GetInt(MaxLength),
                                             System.StringComparer.OrdinalIgnoreCase);

        if (widthByName.Count == 0)
            return null;

        // Starts at the per-row overhead. For example, key columns of 4 and 8 bytes give 16 + 12 =
        // 28 bytes per entry.
        long entryWidth = AssumedRowOverheadBytes;
        foreach (var name in keyColumns.Concat(includedColumns ?? System.Array.Empty<string>()))
        {
            // Names are trimmed, and blank names are skipped instead of failing the lookup.
            var clean = name.Trim();
            if (clean.Length == 0)
                continue;

            // A missing width or a negative one (such as a max-type column) stops the estimate,
            // because a partial sum would understate the ceiling.
            if (!widthByName.TryGetValue(clean, out var width) || width is not { } w || w < 0)
                return null; // one unwidthable column poisons the whole estimate

            entryWidth += w;
        }

        // Entries wider than one page's usable bytes would spill off-row, so page-count arithmetic
        // no longer models them.
        if (entryWidth <= 0 || entryWidth > UsableBytesPerPage)
            return null; // row can't fit a page this way — estimate doesn't apply

        // Integer division rounds down. For example, 8060 / 28 = 287 rows per page, and 1,000,000
        // rows need 3,485 pages, or about 28.5 MB.
        var rowsPerPage = UsableBytesPerPage / entryWidth;
        var pages = (rows + rowsPerPage - 1) / rowsPerPage; // ceiling divide
        return pages * BytesPerPage;
    }

    /// <summary>
    /// Null whenever EstimateBytes is null, so callers simply omit the line.
    /// </summary>
    public static string? EstimatedCostFinding(
        IResourceNode table,
        IEnumerable<string> keyColumns,
        IEnumerable<string>? includedColumns = null)
    {
        if (EstimateBytes(table, keyColumns, includedColumns) is not { } bytes)
            return null;

        return $"Estimated storage cost: up to ~{Format(bytes)} "
             + "(a ceiling from declared column widths, so likely smaller).";
    }
}

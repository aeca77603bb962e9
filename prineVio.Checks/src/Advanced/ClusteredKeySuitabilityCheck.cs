using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags a clustered index whose key is unsuitable: too wide, or led by a
/// random uniqueidentifier.
/// </summary>
/// <remarks>
/// <para>
/// The clustered key is carried in every leaf row of every non-clustered
/// index on the table, so its width is paid for many times over.
/// </para>
/// <para>
/// Width is summed from the <em>declared</em> lengths of the key columns. A
/// MAX key column declares no length ceiling and is therefore treated as
/// unbounded rather than as a small fixed width, which would read as almost
/// suitable.
/// </para>
/// <para>
/// No remediation script is offered. Changing a clustered index re-orders the
/// table and rebuilds every non-clustered index on it, so the correct key
/// depends on access patterns and duplicate tolerance, which the catalogue
/// cannot see. A script that blindly rebuilt that would be expensive and wrong.
/// </para>
/// </remarks>
public sealed class ClusteredKeySuitabilityCheck : IAdvancedCheck
{
    private const string ColumnType = "db.mssql.database.table.column";

    public string CheckTypeName => "db.mssql.clustered_index_key_unsuitable";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // Memory-optimised tables carry their own index machinery; the
        // guidance does not transfer.
        if (targetResource.GetBool("db.mssql.database.table.is_memory_optimized") == true)
            return results;

        // Tiny tables do not pay for page splits or wide keys, and flagging
        // every small reference table would drown the real findings.
        if (targetResource.GetMetricLong("db.mssql.database.table.row_count") is { } rows && rows < 10_000)
            return results;

        // Only the first enabled index with type_id 1 is examined, so a disabled clustered index
        // leaves the table unflagged.
        var clustered = targetResource
            .ChildrenOfType("db.mssql.database.table.index")
            .FirstOrDefault(ix =>
                ix.GetInt("db.mssql.database.table.index.type_id") == 1 &&
                ix.GetBool("db.mssql.database.table.index.is_disabled") != true);
        if (clustered is null)
            return results;

        // An index with no parseable key columns ends the check without a finding.
        var keyColumns = IndexColumns.Parse(
            clustered.GetAttribute("db.mssql.database.table.index.key_columns"));
        if (keyColumns.Length == 0)
            return results;

        // Columns are grouped by case-insensitive name and only the first of each group is kept,
        // so duplicate names cannot make ToDictionary throw. Key column lookups are
        // case-insensitive as well.
        var columns = targetResource
            .ChildrenOfType(ColumnType)
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        if (columns.Count == 0)
            return results;

        // The catalogue warning sets the width guideline; 32 bytes when none is set.
        var totalWidth = (long)(checkType.Thresholds?.Warning ?? 32);

        // The width is measured only over key columns found in the column map that have a known
        // length, so missing data lowers the total and never raises a false finding.
        var tooWide = MeasureWidth(keyColumns, columns, totalWidth, out var measured, out var unbounded);
        var randomKey = IsRandomKey(keyColumns[0], columns);

        if (!tooWide && !randomKey)
            return results;

        // A random leading key outranks width alone and sets the severity to 16 even when the key
        // is also too wide.
        var severity = randomKey ? 16 : 12;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = clustered.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0xF0, 0x54, 0x1E),
        };

        // Only existing non-clustered indexes are counted (type_id 2), and suggested ones are
        // excluded because they do not yet carry the key.
        var nonclusteredCount = targetResource
            .ChildrenOfType("db.mssql.database.table.index")
            .Count(ix =>
                ix.GetInt("db.mssql.database.table.index.type_id") == 2 &&
                ix.GetBool("db.mssql.database.table.index.is_suggested") != true);

        result.AddOutputText($"Clustered index [{clustered.Name}] has an unsuitable key.");
        result.AddFinding($"Clustered index: [{clustered.Name}]");
        result.AddFinding($"Key columns: {string.Join(", ", keyColumns)}");

        if (tooWide)
        {
            result.AddFinding(unbounded
                ? "A key column has no declared length ceiling (a MAX type), so the key width is unbounded."
                : $"Key width: about {measured:N0} bytes, over the {totalWidth:N0}-byte guideline.");
            result.AddFinding(
                "The clustered key is stored in every leaf row of every non-clustered " +
                "index on this table, so its width is multiplied across all of them.");
            if (nonclusteredCount > 0)
            {
                result.AddFinding($"Non-clustered indexes carrying this key: {nonclusteredCount}");
            }
        }

        if (randomKey)
        {
            result.AddFinding(
                $"The leading key column [{keyColumns[0]}] is a random uniqueidentifier, so new " +
                "rows insert into the middle of the index rather than the end.");
            result.AddFinding(
                "That causes continuous page splits and fragmentation as the table grows. " +
                "NEWSEQUENTIALID() avoids it; NEWID() does not.");
        }

        // Deliberately no Script: see the class remark. A clustered-index
        // rebuild is a design decision, and the key the table wants depends
        // on what the workload actually queries and whether duplicates are
        // acceptable.
        result.AddFinding(
            "No script is offered: changing a clustered index re-orders the table " +
            "and rebuilds every non-clustered index on it, and the right key depends on the access pattern.");

        result.OutputTooltip =
            $"Clustered index: [{clustered.Name}]\r\n" +
            $"Keys: {string.Join(", ", keyColumns)}\r\n" +
            (tooWide ? $"Width: ~{measured:N0} bytes\r\n" : "") +
            (randomKey ? "Leading key: random uniqueidentifier\r\n" : "") +
            "\r\nA narrow, increasing key keeps every non-clustered index smaller and reduces splits.";

        results.Add(result);
        return results;
    }

    /// <summary>
    /// Totals the declared width of the key columns. Returns true when the
    /// key exceeds the threshold or carries an unbounded column.
    /// </summary>
    private static bool MeasureWidth(
        string[] keyColumns,
        Dictionary<string, IResourceNode> columns,
        long threshold,
        out long totalWidth,
        out bool unbounded)
    {
        totalWidth = 0;
        unbounded = false;

        foreach (var name in keyColumns)
        {
            // Key columns missing from the column map, and columns with no recorded length, add
            // nothing to the total.
            if (!columns.TryGetValue(name, out var col))
                continue;

            var len = col.GetInt("db.mssql.database.table.column.max_length");
            if (len is null)
                continue;

            // A negative max_length marks a MAX type. It makes the key unbounded without adding to
            // the total, so the reported width covers only the bounded columns.
            if (len.Value < 0)
            {
                unbounded = true;
                continue;
            }

            totalWidth += len.Value;
        }

        // The comparison is strict, so a key of exactly the threshold passes. With the default of
        // 32, a 16-byte uniqueidentifier plus an 8-byte bigint makes 24 and is not flagged, while
        // 16 + 16 + 4 makes 36 and is flagged.
        return unbounded || totalWidth > threshold;
    }

    /// <summary>
    /// True when the leading key column is a random GUID, which inserts new
    /// rows into the middle of the clustered index.
    /// </summary>
    private static bool IsRandomKey(string leadingColumn, Dictionary<string, IResourceNode> columns)
    {
        // If the leading column is not in the map, it is treated as not random.
        if (!columns.TryGetValue(leadingColumn, out var col))
            return false;

        var isUuid = string.Equals(
            col.GetAttribute("db.mssql.database.table.column.system_type_name"),
            "uniqueidentifier",
            StringComparison.OrdinalIgnoreCase);
        // A ROWGUIDCOL flag alone qualifies as random, even when the type name is not recorded as
        // uniqueidentifier.
        var isRowguid = col.GetBool("db.mssql.database.table.column.is_rowguidcol") == true;

        if (!isUuid && !isRowguid)
            return false;

        // A NEWSEQUENTIALID() default is the accepted exception: it is
        // increasing, so it keeps the insert-at-the-end property.
        var dflt = col.GetAttribute("db.mssql.database.table.column.default_definition");
        // A GUID column with no default counts as random. Any default text that contains
        // newsequentialid, in any case, clears it.
        return dflt is null || !dflt.Contains("newsequentialid", StringComparison.OrdinalIgnoreCase);
    }
}

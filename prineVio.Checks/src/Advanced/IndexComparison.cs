using Desktop.Core.LocalCache;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Projects indexes into the row shape <see cref="CompareIndexesData"/> renders, and
/// derives renamed or widened definitions from existing ones.
/// </summary>
public static class IndexComparison
{
    private const int NamedKeyColumns = 2;
    private const int MaxIdentifierLength = 128;

    /// <summary>
    /// Payload for a comparison of the given indexes.
    /// </summary>
    public static CompareIndexesData Payload(string title, params IndexComparisonInfo[] indexes)
    {
        return new CompareIndexesData
        {
            Title = title,
            Indexes = indexes.ToList()
        };
    }

    /// <summary>
    /// The <see cref="ActionType.CompareIndexes"/> action for a detached comparison.
    /// </summary>
    public static AdvisorActionDetails Action(string title, params IndexComparisonInfo[] indexes)
    {
        return new AdvisorActionDetails
        {
            ActionType = nameof(ActionType.CompareIndexes),
            Name = "Compare Indexes",
            CompareIndexes = Payload(title, indexes)
        };
    }

    public static IndexComparisonInfo Build(IResourceNode index, string title)
    {
        // Missing lock flags default to allowed, matching the engine default, while every other
        // missing flag reads as false.
        var info = new IndexComparisonInfo
        {
            Title = title,
            Name = index.Name,
            TypeDesc = index.GetAttribute("db.mssql.database.table.index.type"),
            IsPrimaryKey = index.GetBool("db.mssql.database.table.index.is_primary_key") == true,
            IsUnique = index.GetBool("db.mssql.database.table.index.is_unique") == true,
            IsUniqueConstraint = index.GetBool("db.mssql.database.table.index.is_unique_constraint") == true,
            IsDisabled = index.GetBool("db.mssql.database.table.index.is_disabled") == true,
            IsHypothetical = index.GetBool("db.mssql.database.table.index.is_hypothetical") == true,
            IgnoreDuplicateKeys = index.GetBool("db.mssql.database.table.index.ignore_dup_key") == true,
            HasFilter = index.GetBool("db.mssql.database.table.index.has_filter") == true,
            FilterDefinition = index.GetAttribute("db.mssql.database.table.index.filter_definition"),
            AllowRowLocks = index.GetBool("db.mssql.database.table.index.allow_row_locks") ?? true,
            AllowPageLocks = index.GetBool("db.mssql.database.table.index.allow_page_locks") ?? true
        };

        // Each numeric field is set only when the value exists, so an uncollected one keeps the
        // info's default rather than becoming zero.
        if (index.GetInt("db.mssql.database.table.index.fill_factor") is { } fillFactor)
            info.EffectiveFillFactor = fillFactor;

        if (index.GetMetricLong("db.mssql.database.table.index.page_count") is { } pageCount)
            info.PageCount = pageCount;

        if (index.GetMetricLong("db.mssql.database.table.index.row_count") is { } rowCount)
            info.RowCount = rowCount;

        if (IndexSpace.ReservedBytes(index) is { } sizeBytes)
            info.SizeBytes = sizeBytes;

        if (index.GetLatestMetric("db.mssql.database.table.index.fragmentation") is { } fragmentation)
            info.PercentFragmentation = fragmentation;

        var usage = UsageStats.Read(index);
        info.Seeks = usage.Seeks;
        info.Scans = usage.Scans;
        info.Lookups = usage.Lookups;
        info.Updates = usage.Updates;

        // Key columns keep their direction through ToColumnInfo, whereas included columns have no
        // direction and lose any suffix.
        info.Columns = IndexColumns.SplitWithDirection(index.GetAttribute("db.mssql.database.table.index.key_columns"))
                                   .Select(ToColumnInfo)
                                   .ToList();
        info.IncludedColumns = IndexColumns.Parse(index.GetAttribute("db.mssql.database.table.index.included_columns"))
                                            .ToList();
        return info;
    }

    /// <summary>
    /// Builds a column for a DTA suggestion, which has no index of its own to be read
    /// from. Equality columns lead the key, inequality columns follow.
    /// <paramref name="name"/> is shown as the proposal's name.
    /// </summary>
    public static IndexComparisonInfo FromSuggestion(
        IResourceNode suggestion,
        string title,
        string name = "(proposed)")
    {
        // The impact shows 0 when the metric is missing, so a suggestion that has no estimate
        // still renders.
        return new IndexComparisonInfo
        {
            Title = title,
            Name = name,
            TypeDesc = "NONCLUSTERED (proposed)",
            Missing = true,
            EstimatedImpact = suggestion.GetLatestMetric("db.mssql.database.table.index.suggested.estimated_impact") ?? 0,
            Columns = IndexColumns.ParseBracketed(suggestion.GetAttribute("db.mssql.database.table.index.suggested.equality_columns"))
                                   .Concat(IndexColumns.ParseBracketed(suggestion.GetAttribute("db.mssql.database.table.index.suggested.inequality_columns")))
                                   .Select(c => new IndexColumnInfo { Name = c })
                                   .ToList(),
            IncludedColumns = IndexColumns.ParseBracketed(suggestion.GetAttribute("db.mssql.database.table.index.suggested.included_columns"))
                                            .ToList()
        };
    }

    /// <summary>
    /// The same definition as <paramref name="existing"/>, extended with columns from
    /// another index.
    /// </summary>
    public static IndexComparisonInfo Widened(IResourceNode existing, IEnumerable<string> addedIncludes, string title)
    {
        return Widened(Build(existing, title), addedIncludes);
    }

    /// <summary>
    /// A proposal copied from <paramref name="existing"/> with the added included columns
    /// appended.
    /// </summary>
    public static IndexComparisonInfo Widened(IndexComparisonInfo existing, IEnumerable<string> addedIncludes)
    {
        // The clone becomes the proposal, so appending includes leaves the existing index's info
        // unchanged.
        var proposal = existing.CloneAsProposal();

        // Added includes are appended without removing duplicates, so a column already included
        // can appear twice.
        proposal.IncludedColumns = proposal.IncludedColumns.Concat(addedIncludes).ToList();
        return proposal;
    }

    /// <summary>
    /// A wider definition with a new name — what a merged index looks like before the
    /// original is dropped.
    /// </summary>
    public static IndexComparisonInfo Merged(IResourceNode wider, IEnumerable<string> addedIncludes, string name, string title)
    {
        var proposal = Widened(wider, addedIncludes, title);
        // The rename happens after widening, which means Build's name read from the wider index is
        // replaced.
        proposal.Name = name;
        return proposal;
    }

    /// <summary>
    /// Names a generated index from the prefix, the table and the first
    /// <paramref name="namedColumns"/> key columns; any further columns are counted as
    /// <c>_plusN</c>. The result is cut to 128 characters.
    /// </summary>
    public static string GenerateIndexName(string prefix, string tableName, IEnumerable<string> keyColumns, int namedColumns = NamedKeyColumns)
    {
        // Blank or whitespace key names are dropped before the naming and counting steps.
        var columns = keyColumns.Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        string baseName;
        if (columns.Count == 0)
            baseName = prefix + tableName;
        else
            baseName = prefix + tableName + "_" + string.Join("_", columns.Take(namedColumns));

        // The remaining columns are named as _plusN
        if (columns.Count > namedColumns)
            baseName += $"_plus{columns.Count - namedColumns}";

        // SQL Server identifiers are limited to 128 characters.
        return baseName.Length <= MaxIdentifierLength ? baseName : baseName.Substring(0, MaxIdentifierLength);
    }

    /// <summary>
    /// A <c>CREATE</c> for a merged index. Options are chosen to minimise contention while
    /// it is built and afterwards — <c>SORT_IN_TEMPDB</c> and <c>ONLINE</c> keep the table
    /// available where the engine allows it, and the lock-granularity and fill-factor
    /// settings are carried over from the wider index rather than reverting to defaults.
    /// </summary>
    public static string CreateMergedIndexScript(IResourceNode serverResource, IResourceNode table, in IndexRedundancy.IndexFacts wider, IEnumerable<string> allIncludedColumns, string indexName)
    {
        var database = AdvancedSqlContext.GetDatabaseName(table);
        var qualifiedTable = AdvancedSqlContext.QualifiedTable(AdvancedSqlContext.GetSchemaName(table), AdvancedSqlContext.GetTableName(table));
        // Key order and direction come from the wider index, and only the includes are merged.
        var keys = wider.KeysWithDirection.Select(BracketKeyColumn);
        var includes = allIncludedColumns
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .Select(AdvancedSqlContext.Bracket)
            .ToList();

        var script = AdvancedSqlContext.UseDatabase(database);
        script += $"CREATE NONCLUSTERED INDEX {AdvancedSqlContext.Bracket(indexName)}\r\n";
        script += $"ON {qualifiedTable} ({string.Join(", ", keys)})\r\n";
        if (includes.Count > 0)
            script += $"INCLUDE ({string.Join(", ", includes)})\r\n";
        // A filter is only emitted when flagged and non-blank, so a flag with an empty definition
        // produces an unfiltered index.
        if (wider.HasFilter && !string.IsNullOrWhiteSpace(wider.FilterDefinition))
            script += $"WHERE {wider.FilterDefinition}\r\n";
        script += $"WITH ({string.Join(", ", CreateOptions(serverResource, wider.Node))});\r\nGO\r\n";

        return script;
    }

    private static List<string> CreateOptions(IResourceNode serverResource, IResourceNode wider)
    {
        // SORT_IN_TEMPDB is always set, and the WITH clause is therefore never empty.
        var options = new List<string> { "SORT_IN_TEMPDB = ON" };

        var capability = SqlServerCapabilities.For(serverResource).OnlineIndexRebuild;
        // ONLINE is only added when support is known to be true; an unknown capability leaves it
        // out.
        if (capability.Supported == true)
            options.Add("ONLINE = ON");

        // Values of 0 and 100 are omitted because both mean full pages, so the server default
        // applies.
        if (wider.GetInt("db.mssql.database.table.index.fill_factor") is { } fillFactor && fillFactor > 0 && fillFactor < 100)
            options.Add($"FILLFACTOR = {fillFactor}");

        // Lock options are only written when explicitly off; on or unknown leaves the engine
        // default, which is on.
        if (wider.GetBool("db.mssql.database.table.index.allow_row_locks") == false)
            options.Add("ALLOW_ROW_LOCKS = OFF");

        if (wider.GetBool("db.mssql.database.table.index.allow_page_locks") == false)
            options.Add("ALLOW_PAGE_LOCKS = OFF");

        // Only ROW and PAGE compression are carried over; anything else is left off.
        if (wider.GetAttribute("db.mssql.database.table.index.data_compression_desc") is { Length: > 0 } compression
            && (compression.Equals("ROW", StringComparison.OrdinalIgnoreCase)
                || compression.Equals("PAGE", StringComparison.OrdinalIgnoreCase)))
        {
            // The value is upper-cased so that the option reads "ROW" or "PAGE" whatever casing
            // was stored.
            options.Add($"DATA_COMPRESSION = {compression.ToUpperInvariant()}");
        }

        return options;
    }

    private static IndexColumnInfo ToColumnInfo(string entry)
    {
        var (name, descending) = IndexColumns.SplitDirection(entry);
        return new IndexColumnInfo { Name = name, IsDescendingKey = descending };
    }

    /// <summary>
    /// A key entry with its direction reattached outside the brackets. Merging must
    /// preserve direction — it changes which queries the index serves.
    /// </summary>
    private static string BracketKeyColumn(string entry)
    {
        var (name, descending) = IndexColumns.SplitDirection(entry);
        var clause = AdvancedSqlContext.Bracket(name);
        return descending ? clause + " DESC" : clause;
    }
}

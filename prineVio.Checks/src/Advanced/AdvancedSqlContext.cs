using System.Globalization;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Shared per-resource lookups and T-SQL fragment builders used across
/// the advanced-check implementations. Identifiers are bracket-escaped and
/// string literals quote-escaped so embedded closing brackets or quotes
/// cannot break out of the object reference.
/// </summary>
public static class AdvancedSqlContext
{
    /// <summary>
    /// Walks up the <see cref="IResourceNode.Parent"/> chain until the first ancestor with the given
    /// ResourceTypeName is found. Returns null when none exists.
    /// </summary>
    public static IResourceNode? GetAncestorOfType(IResourceNode node, string resourceTypeName)
    {
        // The walk starts at the node itself, so a node that already has the requested type is
        // returned as-is.
        var cursor = node;
        while (cursor is not null)
        {
            // The type comparison ignores case, matching the registry's key comparison.
            if (string.Equals(cursor.ResourceTypeName, resourceTypeName, StringComparison.OrdinalIgnoreCase))
                return cursor;
            cursor = cursor.Parent;
        }
        return null;
    }

    /// <summary>
    /// This returns null when the resource has no database ancestor. UseDatabase and
    /// AlterDatabaseSet then emit an empty string, so the script runs in whatever database is
    /// current.
    /// </summary>
    public static string? GetDatabaseName(IResourceNode resource) =>
        GetAncestorOfType(resource, "db.mssql.database")?.Name;

    /// <summary>Splits a table resource's dotted Name on the FIRST '.' to recover the schema.
    /// Falls back to the resource's schema_name attribute when Name lacks a dot, and to
    /// <c>dbo</c> when that is missing too.</summary>
    public static string GetSchemaName(IResourceNode tableResource)
    {
        var fullName = tableResource.Name ?? string.Empty;
        var dot = fullName.IndexOf('.');
        // dot > 0 rejects a leading dot, so ".x" falls through to the attribute.
        // "sales.Order.Lines" gives schema "sales" and table "Order.Lines".
        if (dot > 0) return fullName[..dot];

        return tableResource.GetAttribute("db.mssql.database.table.schema_name") ?? "dbo";
    }

    public static string GetTableName(IResourceNode tableResource)
    {
        var fullName = tableResource.Name ?? string.Empty;
        var dot = fullName.IndexOf('.');
        // This must split on the same first dot as GetSchemaName, so a table name containing dots
        // survives intact.
        return dot > 0 ? fullName[(dot + 1)..] : fullName;
    }

    /// <summary>
    /// Only the closing bracket needs doubling inside [ ]: "a]b" becomes [a]]b].
    /// </summary>
    private static string EscapeIdentifier(string name) =>
        name.Replace("]", "]]");

    /// <summary>
    /// Doubling single quotes keeps a value inside an N'...' literal: O'Brien becomes N'O''Brien'.
    /// </summary>
    private static string EscapeStringLiteral(string value) =>
        value.Replace("'", "''");

    /// <summary>
    /// Returns a bracketed identifier: <c>[name]</c>. Internal
    /// <c>]</c> characters are doubled. Use
    /// for a single standalone identifier (database, index, column name).
    /// </summary>
    public static string Bracket(string identifier) =>
        $"[{EscapeIdentifier(identifier ?? string.Empty)}]";

    /// <summary>
    /// Sets the database context for the script via <c>USE [name]</c>
    /// + <c>GO</c>. Required for unqualified DDL, which targets the
    /// current database. Returns an empty string when no name is given.
    /// </summary>
    public static string UseDatabase(string databaseName) =>
        string.IsNullOrEmpty(databaseName)
            ? string.Empty
            : $"USE [{EscapeIdentifier(databaseName)}];\r\nGO\r\n";

    /// <summary>Returns a fully qualified <c>[schema].[table]</c> reference.</summary>
    public static string QualifiedTable(string schema, string tableName) =>
        $"[{EscapeIdentifier(schema)}].[{EscapeIdentifier(tableName)}]";

    /// <summary>
    /// Builds the <c>DROP INDEX</c> T-SQL with a defensive
    /// <c>IF EXISTS</c> guard — running the script twice is a no-op.
    /// Indexes backing a primary key or unique constraint are removed by
    /// dropping the constraint instead. The guard runs in the user's
    /// database context, so it is paired with <see cref="UseDatabase"/>.
    /// </summary>
    public static string DropIndex(IResourceNode indexResource)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var schema = GetSchemaName(table);
        var tableName = GetTableName(table);
        var qualifiedTable = QualifiedTable(schema, tableName);
        var indexName = indexResource.Name;

        // A primary key or unique constraint index cannot be removed with DROP INDEX, so the
        // constraint is dropped instead. GetBool returning null counts as false.
        string statement = indexResource.GetBool("db.mssql.database.table.index.is_primary_key") == true ||
                           indexResource.GetBool("db.mssql.database.table.index.is_unique_constraint") == true
            ? $"ALTER TABLE {qualifiedTable} DROP CONSTRAINT [{EscapeIdentifier(indexName)}];"
            : $"DROP INDEX [{EscapeIdentifier(indexName)}] ON {qualifiedTable};";

        // OBJECT_ID gets the unbracketed schema.table text, so it will not resolve a name that
        // itself contains a dot. In that case the guard is false and nothing is dropped.
        return UseDatabase(GetDatabaseName(indexResource)) +
               $"IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'{EscapeStringLiteral(schema + "." + tableName)}') AND name = N'{EscapeStringLiteral(indexName)}')\r\n" +
               "BEGIN\r\n    " + statement + "\r\nEND;\r\n";
    }

    public static string RebuildIndex(IResourceNode indexResource, bool online = true)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        // The default is an online rebuild that sorts in tempdb. Passing online: false emits a
        // bare REBUILD.
        var onlineClause = online ? " WITH (ONLINE = ON, SORT_IN_TEMPDB = ON)" : string.Empty;
        return UseDatabase(databaseName) +
               $"ALTER INDEX [{EscapeIdentifier(indexResource.Name)}] ON {qualifiedTable} REBUILD{onlineClause};\r\n" +
               MeasureIndexTail(indexResource);
    }

    public static string RebuildIndex(IResourceNode indexResource, IndexRebuildOptions options)
    {
        // options is dereferenced below, so a null fails fast here rather than partway through
        // building the string.
        ArgumentNullException.ThrowIfNull(options);
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        return UseDatabase(databaseName) +
               $"ALTER INDEX [{EscapeIdentifier(indexResource.Name)}] ON {qualifiedTable} REBUILD{options.ToPartitionClause()}{options.ToWithClause()};\r\n" +
               MeasureIndexTail(indexResource, options.PartitionNumber);
    }

    /// <summary>
    /// Builds an <c>ALTER INDEX ... REBUILD</c> statement with a caller-supplied
    /// <c>DATA_COMPRESSION</c> value. Used by compression remediation checks (PAGE/COLUMNSTORE/ROW/NONE).
    /// </summary>
    public static string RebuildIndex(IResourceNode indexResource, bool online, string dataCompression)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        // dataCompression is inserted verbatim, so callers must pass a valid keyword such as PAGE,
        // ROW, NONE or COLUMNSTORE.
        var withClause = online
            ? "ONLINE = ON, SORT_IN_TEMPDB = ON, DATA_COMPRESSION = " + dataCompression
            : "DATA_COMPRESSION = " + dataCompression;
        return UseDatabase(databaseName) +
               $"ALTER INDEX [{EscapeIdentifier(indexResource.Name)}] ON {qualifiedTable} REBUILD WITH ({withClause});\r\n" +
               MeasureIndexTail(indexResource);
    }

    public static string ReorganizeIndex(IResourceNode indexResource, bool lobCompaction = true, int? partitionNumber = null)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        return UseDatabase(databaseName) +
               $"ALTER INDEX [{EscapeIdentifier(indexResource.Name)}] ON {qualifiedTable} " +
               "REORGANIZE" + IndexOptionBuilder.ReorganizeWithClause(lobCompaction, partitionNumber) + ";\r\n" +
               MeasureIndexTail(indexResource, partitionNumber);
    }

    /// <summary>
    /// Columnstore consolidation: forces every open / closed rowgroup
    /// into a compressed rowgroup.
    /// </summary>
    public static string ReorganizeIndexCompressAllRowGroups(IResourceNode indexResource)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        return UseDatabase(databaseName) +
               $"ALTER INDEX [{EscapeIdentifier(indexResource.Name)}] ON {qualifiedTable} " +
               "REORGANIZE WITH (COMPRESS_ALL_ROW_GROUPS = ON);\r\n";
    }

    /// <summary>
    /// Trailing batch appended to an index maintenance script. It reports the page count, size,
    /// fragmentation (LIMITED mode) and data compression of the index after the change.
    /// </summary>
    public static string MeasureIndexTail(IResourceNode indexResource, int? partitionNumber = null)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var schema = GetSchemaName(table);
        var tableName = GetTableName(table);
        // The bracketed name goes into a string literal, so identifier escaping is applied first
        // and quote escaping second. Reversing the order would corrupt names that contain both
        // characters.
        var objectLiteral = EscapeStringLiteral($"[{EscapeIdentifier(schema)}].[{EscapeIdentifier(tableName)}]");
        var indexName = indexResource.Name ?? string.Empty;
        var indexLiteral = EscapeStringLiteral(indexName);
        // An empty index name uses index_id 0, the heap. If a named index is not found, the
        // subquery yields NULL and the IF below skips the SELECT.
        var indexIdDeclaration = string.IsNullOrEmpty(indexName)
            ? "DECLARE @measureIndexId INT = 0;\r\n"
            : "DECLARE @measureIndexId INT = (SELECT ind0.index_id FROM sys.indexes ind0 WHERE ind0.object_id = @measureObjectId AND ind0.name = N'" + indexLiteral + "');\r\n";
        // NULL asks dm_db_index_physical_stats for every partition. InvariantCulture keeps digits
        // free of locale formatting.
        var partitionArgument = partitionNumber.HasValue ? partitionNumber.Value.ToString(CultureInfo.InvariantCulture) : "NULL";
        var partitionFilter = partitionNumber.HasValue ? " AND p.partition_number = " + partitionNumber.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        return "DECLARE @measureObjectId INT = OBJECT_ID(N'" + objectLiteral + "');\r\n" +
               indexIdDeclaration +
               "IF @measureObjectId IS NOT NULL AND @measureIndexId IS NOT NULL\r\n" +
               "SELECT\r\n    ind.name AS index_name,\r\n    ROUND(ps.avg_fragmentation_in_percent, 2) AS avg_fragmentation_in_percent,\r\n" +
               "    ps.page_count,\r\n    ps.page_count * 8 * 1024 AS size_bytes,\r\n    pc.data_compression_desc\r\n" +
               "FROM sys.dm_db_index_physical_stats(DB_ID(), @measureObjectId, @measureIndexId, " + partitionArgument + ", 'LIMITED') ps\r\n" +
               "JOIN sys.indexes ind ON ind.object_id = ps.object_id AND ind.index_id = ps.index_id\r\n" +
               "OUTER APPLY (\r\n    SELECT TOP (1) p.data_compression_desc\r\n    FROM sys.partitions AS p\r\n    WHERE p.object_id = ps.object_id AND p.index_id = ps.index_id" + partitionFilter + "\r\n    ORDER BY p.partition_number\r\n) AS pc\r\n" +
               "WHERE ps.alloc_unit_type_desc = 'IN_ROW_DATA'\r\n" +
               "OPTION (MAXDOP 1);\r\n";
    }

    /// <summary>
    /// options is inserted into SET ( ... ) without escaping, so it must be trusted option text.
    /// </summary>
    public static string AlterIndexSet(IResourceNode indexResource, string options)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        return UseDatabase(databaseName) +
               $"ALTER INDEX [{EscapeIdentifier(indexResource.Name)}] ON {qualifiedTable} SET ({options});\r\n";
    }

    /// <summary>
    /// Builds <c>EXEC sp_rename</c> to rename an index.
    /// </summary>
    public static string RenameIndex(IResourceNode indexResource, string newName)
    {
        var table = indexResource.Parent;
        if (table is null) return string.Empty;
        var databaseName = GetDatabaseName(indexResource);
        var qualifiedTable = QualifiedTable(GetSchemaName(table), GetTableName(table));
        return UseDatabase(databaseName) +
               $"EXEC sp_rename N'{EscapeStringLiteral(qualifiedTable + ".[" + EscapeIdentifier(indexResource.Name) + "]")}', " +
               $"N'{EscapeStringLiteral(newName)}', N'INDEX';\r\n";
    }

    /// <summary>
    /// Builds <c>ALTER DATABASE [name] SET &lt;setting&gt; WITH NO_WAIT</c>.
    /// No USE is needed because ALTER DATABASE can run from any context.
    /// </summary>
    public static string AlterDatabaseSet(string databaseName, string setting)
        => string.IsNullOrEmpty(databaseName)
            ? string.Empty
            : $"ALTER DATABASE [{EscapeIdentifier(databaseName)}] SET {setting} WITH NO_WAIT;\r\n";

    /// <summary>
    /// Builds <c>ALTER DATABASE [name] SET COMPATIBILITY_LEVEL N</c>.
    /// </summary>
    public static string AlterDatabaseCompatibilityLevel(string databaseName, int level)
        => string.IsNullOrEmpty(databaseName)
            ? string.Empty
            : $"ALTER DATABASE [{EscapeIdentifier(databaseName)}] SET COMPATIBILITY_LEVEL = {level};\r\n";

    /// <summary>True when the server runs an edition that should never have the Standard-edition
    /// memory cap applied. Only Enterprise and Developer are exempt.</summary>
    public static bool IsEnterpriseOrDeveloper(IResourceNode serverResource)
    {
        var edition = serverResource.GetAttribute("db.mssql.edition");
        if (!string.IsNullOrEmpty(edition))
            return edition.Contains("Enterprise", StringComparison.OrdinalIgnoreCase)
                || edition.Contains("Developer", StringComparison.OrdinalIgnoreCase);

        // Without an edition name, fall back to the engine edition stored as its decimal text value.
        return serverResource.GetAttribute("db.mssql.engine_edition") == "3";
    }

    /// <summary>
    /// Ceiling on memory a named SQL Server edition may use for the buffer pool.
    /// Returns the cap in megabytes, or null for Enterprise/Developer (no
    /// practical licensed cap) and for any edition name the helper does not recognize — an unknown
    /// edition is treated as "no opinion" rather than guessing a number.
    /// </summary>
    /// <remarks>
    /// Express caps at 1 GB, Web at 64 GB; Standard depends on the major version.
    /// </remarks>
    public static long? GetEditionMemoryLimitMb(IResourceNode serverResource)
    {
        // Enterprise and Developer are tested first, so their names are never matched against the
        // substrings below.
        if (IsEnterpriseOrDeveloper(serverResource)) return null;

        var edition = serverResource.GetAttribute("db.mssql.edition");
        if (string.IsNullOrEmpty(edition)) return null;

        if (edition.Contains("Express", StringComparison.OrdinalIgnoreCase))
            return 1024L;

        if (edition.Contains("Web", StringComparison.OrdinalIgnoreCase))
            return 65536L;

        // Standard (and Business Intelligence). The threshold relies on the
        // reported major version.
        if (edition.Contains("Standard", StringComparison.OrdinalIgnoreCase)
            || edition.Contains("Business Intelligence", StringComparison.OrdinalIgnoreCase))
        {
            var major = GetMajorVersion(serverResource);
            // Cutoffs by major version: 17 and above give 256 GB, 12 to 16 give 128 GB, 1 to 11
            // give 64 GB. 0, from an unparsable version, returns null.
            return major switch
            {
                >= 17 => 262_144L, // 256 GB
                >= 12 => 131_072L, // 128 GB
                >= 1 => 65_536L,   // 64 GB
                _ => null          // version unknown; stay silent
            };
        }

        return null;
    }

    /// <summary>Walks the server's child collection looking for a database resource with the well-known
    /// name <c>tempdb</c> (ignoring case). Returns null when missing.</summary>
    public static IResourceNode? FindTempDb(IResourceNode serverResource)
    {
        foreach (var child in serverResource.ChildrenOfType("db.mssql.database"))
            if (string.Equals(child.Name, "tempdb", StringComparison.OrdinalIgnoreCase))
                return child;
        return null;
    }

    /// <summary>Parses the leading integer off a SQL Server version string such as
    /// <c>14.0.3238.1</c> → 14. Prefers the dotted <c>db.mssql.product_version</c>
    /// attribute when present and falls back to <c>db.mssql.productmajorversion</c>.
    /// Returns 0 when neither is usable, which simply means every version-gated rule
    /// short-circuits to its no-recommendation branch.</summary>
    public static int GetMajorVersion(IResourceNode serverResource)
    {
        var productVersion = serverResource.GetAttribute("db.mssql.product_version");
        if (!string.IsNullOrEmpty(productVersion))
        {
            var dot = productVersion.Split('.');
            // "14.0.3238.1" gives 14. A non-numeric first segment falls back to the major-version
            // attribute.
            if (dot.Length > 0 && int.TryParse(dot[0], out var major))
                return major;
        }

        var majorAttr = serverResource.GetAttribute("db.mssql.productmajorversion");
        return !string.IsNullOrEmpty(majorAttr) && int.TryParse(majorAttr, out var m)
            ? m
            : 0;
    }

    /// <summary>
    /// Wraps a <c>EXEC sys.sp_configure</c> call in the advanced-options
    /// preamble: advanced options are shown, the option is changed and
    /// committed with RECONFIGURE WITH OVERRIDE, then advanced options
    /// are hidden again.
    /// </summary>
    public static string SpConfigure(string configName, string configValue)
        => "USE [master];\r\n" +
           "GO\r\n" +
           "EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'1';\r\n" +
           "RECONFIGURE;\r\n" +
           "GO\r\n" +
           $"EXEC sys.sp_configure @configname = N'{EscapeStringLiteral(configName)}', @configvalue = N'{EscapeStringLiteral(configValue)}';\r\n" +
           "RECONFIGURE WITH OVERRIDE;\r\n" +
           "GO\r\n" +
           "EXEC sys.sp_configure @configname = N'show advanced options', @configvalue = N'0';\r\n" +
           "RECONFIGURE;\r\n" +
           "GO\r\n";
}

using System.Data;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Models;
using Alvavan.Shared.Sql;
using Microsoft.Data.SqlClient;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Alvavan.Shared.Utility;

/// <summary>Reads a table's indexes (with their columns, size, fragmentation and usage) from SQL Server.</summary>
public static class IndexUtil
{
    // {0} is the bracketed database name, so the catalog is read without changing the connection's database.
    private const string IndexesSql =
        "SELECT i.index_id, ISNULL(i.name, N'') AS name, i.type, i.type_desc, i.is_primary_key, i.is_unique, "
        + "i.is_unique_constraint, i.is_disabled, i.is_hypothetical, i.is_padded, i.allow_row_locks, i.allow_page_locks, "
        + "i.ignore_dup_key, i.has_filter, i.filter_definition, i.fill_factor, "
        + "ISNULL(us.user_seeks, 0) AS seeks, ISNULL(us.user_scans, 0) AS scans, ISNULL(us.user_lookups, 0) AS lookups, "
        + "ISNULL(us.user_updates, 0) AS updates, "
        + "(SELECT SUM(a.total_pages) FROM {0}.sys.partitions p JOIN {0}.sys.allocation_units a ON a.container_id = p.partition_id "
        + "WHERE p.object_id = i.object_id AND p.index_id = i.index_id) AS total_pages "
        + "FROM {0}.sys.indexes i LEFT JOIN sys.dm_db_index_usage_stats us "
        + "ON us.database_id = DB_ID(@database) AND us.object_id = i.object_id AND us.index_id = i.index_id "
        + "WHERE i.object_id = @object_id ORDER BY i.index_id; "
        + "SELECT ic.index_id, c.name, ic.is_descending_key, ic.is_included_column FROM {0}.sys.index_columns ic "
        + "JOIN {0}.sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id "
        + "WHERE ic.object_id = @object_id ORDER BY ic.index_id, ic.key_ordinal, ic.index_column_id; "
        + "SELECT index_id, SUM(page_count) AS page_count, MAX(avg_fragmentation_in_percent) AS fragmentation "
        + "FROM sys.dm_db_index_physical_stats(DB_ID(@database), @object_id, NULL, NULL, 'LIMITED') "
        + "WHERE alloc_unit_type_desc = N'IN_ROW_DATA' GROUP BY index_id;";

    /// <summary>The table's indexes, heap included, in index id order; null (with err set) on failure.</summary>
    public static List<Index>? GetIndexes(ConnectionState connection, Table table, ref string? err)
    {
        // The query returns three result sets, read below as Tables[0] (indexes), Tables[1] (their
        // columns) and Tables[2] (physical stats).
        using var command = new SqlCommand(DatabaseUtil.InDatabase(table.OwningDatabase.Name, IndexesSql));
        // The usage and physical-stats views cover the whole server, so they are filtered by DB_ID
        // of this name. A missing usage row gives 0 counts.
        command.Parameters.Add("@database", SqlDbType.NVarChar, 128).Value = table.OwningDatabase.Name;
        // TableId is the object_id that DatabaseUtil read for the table.
        command.Parameters.Add("@object_id", SqlDbType.Int).Value = table.TableId;
        DataSet? result = SqlUtil.ExecuteQuery(command, connection, ref err);
        if (result == null)
            return null;

        var indexes = new Dictionary<int, Index>();
        foreach (DataRow row in result.Tables[0].Rows)
        {
            // A heap has index_id 0 and a NULL name, which arrives as "". SizeBytes is total pages
            // * 8192, or 0 when the index has no allocation.
            var index = new Index(table)
            {
                IndexId = Convert.ToInt32(row["index_id"]),
                Name = (string)row["name"],
                Type = (Index.Types)Convert.ToInt32(row["type"]),
                TypeDesc = (string)row["type_desc"],
                IsPrimaryKey = Convert.ToBoolean(row["is_primary_key"]),
                IsUnique = Convert.ToBoolean(row["is_unique"]),
                IsUniqueConstraint = Convert.ToBoolean(row["is_unique_constraint"]),
                IsDisabled = Convert.ToBoolean(row["is_disabled"]),
                IsHypothetical = Convert.ToBoolean(row["is_hypothetical"]),
                IsPadded = Convert.ToBoolean(row["is_padded"]),
                AllowRowLocks = Convert.ToBoolean(row["allow_row_locks"]),
                AllowPageLocks = Convert.ToBoolean(row["allow_page_locks"]),
                IgnoreDuplicateKeys = Convert.ToBoolean(row["ignore_dup_key"]),
                HasFilter = Convert.ToBoolean(row["has_filter"]),
                FilterDefinition = row["filter_definition"] as string,
                FillFactor = Convert.ToByte(row["fill_factor"]),
                Seeks = Convert.ToInt64(row["seeks"]),
                Scans = Convert.ToInt64(row["scans"]),
                Lookups = Convert.ToInt64(row["lookups"]),
                Updates = Convert.ToInt64(row["updates"]),
                SizeBytes = row.IsNull("total_pages") ? 0 : Convert.ToInt64(row["total_pages"]) * 8192,
            };
            // Keyed by index_id, so the column and stats rows below attach to their index.
            indexes[index.IndexId] = index;
        }

        // Rows are ordered by key_ordinal, so key columns go into Columns in key order. Included
        // columns (key_ordinal 0) keep their index_column_id order.
        foreach (DataRow row in result.Tables[1].Rows)
        {
            // Rows for an index id not in the first set are ignored.
            if (!indexes.TryGetValue(Convert.ToInt32(row["index_id"]), out Index? index))
                continue;
            string name = (string)row["name"];
            if (Convert.ToBoolean(row["is_included_column"]))
                index.IncludedColumns.Add(name);
            else
                index.Columns.Add(new IndexedColumn { Name = name, IsDescending = Convert.ToBoolean(row["is_descending_key"]) });
        }

        // LIMITED mode, in-row data only: pages are summed over partitions, and fragmentation is
        // the highest of any partition.
        foreach (DataRow row in result.Tables[2].Rows)
        {
            if (!indexes.TryGetValue(Convert.ToInt32(row["index_id"]), out Index? index))
                continue;
            // An index with no stats row keeps its page count and fragmentation as they were.
            index.PageCount = Convert.ToInt64(row["page_count"]);
            index.PercentFragmentation = row.IsNull("fragmentation") ? 0 : Convert.ToDouble(row["fragmentation"]);
        }

        return indexes.Values.ToList();
    }
}

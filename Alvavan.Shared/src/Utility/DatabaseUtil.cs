using System.Data;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;
using Microsoft.Data.SqlClient;

namespace Alvavan.Shared.Utility;

/// <summary>Reads a database's properties, backup dates, files and tables from SQL Server.</summary>
public static class DatabaseUtil
{
    /// <summary>
    /// d.* rather than a column list, so a column that a version lacks is simply absent, and Has
    /// gives its default. SUSER_SNAME yields NULL when the owner SID maps to no login.
    /// </summary>
    private const string PropertiesSql =
        "SELECT d.*, SUSER_SNAME(d.owner_sid) AS owner_name FROM sys.databases d WHERE d.name = @name;";

    /// <summary>
    /// With no GROUP BY, the aggregate returns one row even when no backups exist; a date is NULL
    /// when no backup of that type ('D' full, 'L' log) is recorded.
    /// </summary>
    private const string BackupSql =
        "SELECT MAX(CASE WHEN type = 'D' THEN backup_finish_date END) AS full_backup, "
        + "MAX(CASE WHEN type = 'L' THEN backup_finish_date END) AS log_backup "
        + "FROM msdb.dbo.backupset WHERE database_name = @name;";

    /// <summary>
    /// Sizes are counted in 8 KB pages and cast to bigint before multiplying, so the product cannot
    /// overflow int; e.g. 1280 pages * 8 / 1024 = 10 MB. The LEFT JOIN keeps log files, which have
    /// no filegroup, with an empty group name. Only data (0) and log (1) files are read.
    /// </summary>
    private const string FilesSql =
        "SELECT f.name, f.type_desc, ISNULL(fg.name, N'') AS filegroup_name, f.physical_name, "
        + "CAST(f.size AS bigint) * 8 / 1024.0 AS size_mb, "
        + "ISNULL(CAST(FILEPROPERTY(f.name, 'SpaceUsed') AS bigint), 0) * 8 / 1024.0 AS used_mb, "
        + "f.growth, f.is_percent_growth "
        + "FROM sys.database_files f LEFT JOIN sys.filegroups fg ON fg.data_space_id = f.data_space_id "
        + "WHERE f.type IN (0, 1) ORDER BY f.file_id;";

    // {0} is the bracketed database name, so the catalog is read without changing the connection's database.
    private const string TablesSql =
        "SELECT t.object_id, s.name AS schema_name, t.name, t.create_date, "
        + "(SELECT SUM(p.rows) FROM {0}.sys.partitions p WHERE p.object_id = t.object_id AND p.index_id IN (0, 1)) AS row_count, "
        + "(SELECT SUM(a.total_pages) FROM {0}.sys.partitions p JOIN {0}.sys.allocation_units a ON a.container_id = p.partition_id "
        + "WHERE p.object_id = t.object_id) * 8192 AS size_bytes "
        + "FROM {0}.sys.tables t JOIN {0}.sys.schemas s ON s.schema_id = t.schema_id "
        + "WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name;";

    /// <summary>Reads whatever of the database's properties, backup dates, files and tables is not read yet.</summary>
    public static void EnsureAllDatabaseDataPopulated(Server server, ConnectionState connection, Database database, ref string? err)
    {
        // Locks the database object, so two callers cannot read and fill the same fields at once.
        // Each step runs only while its data is missing, so a later caller skips what an earlier
        // one finished.
        lock (database)
        {
            // Keeps any server already set.
            database.Server ??= server;
            bool azure = server.ServerType == ServerType.AzureDb;

            // Properties and CreationAndBackupInfo are set together here. The backup step below
            // assumes CreationAndBackupInfo is non-null whenever Properties is.
            if (database.Properties == null)
            {
                using var command = new SqlCommand(PropertiesSql);
                command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = database.Name;
                DataTable? table = SqlUtil.executeQuerySingleResultSet(connection, command, ref err);
                // On a failed query, every later step is skipped too; Properties stays null, so
                // the next call retries this step.
                if (table == null)
                    return;
                if (table.Rows.Count == 0)
                {
                    // Properties stays null, so a later call asks again.
                    err = "Database " + database.Name + " was not found";
                    return;
                }
                DataRow row = table.Rows[0];
                database.StateDesc = Text(row, "state_desc");
                // A missing or NULL column gives false, 0, "" or a null SID; a missing owner name
                // gives USER_NOT_FOUND.
                database.Properties = new DatabaseProperties
                {
                    AutoClose = Bool(row, "is_auto_close_on"),
                    AutoShrink = Bool(row, "is_auto_shrink_on"),
                    AutoCreateStats = Bool(row, "is_auto_create_stats_on"),
                    AutoUpdateStats = Bool(row, "is_auto_update_stats_on"),
                    PageVerifyDesc = Text(row, "page_verify_option_desc"),
                    CompatibilityLevel = Has(row, "compatibility_level") ? Convert.ToInt32(row["compatibility_level"]) : 0,
                    DelayedDurabilityDesc = Text(row, "delayed_durability_desc"),
                    DBOwnerName = Has(row, "owner_name") ? Text(row, "owner_name") : "USER_NOT_FOUND",
                    RecoveryModel = Text(row, "recovery_model_desc"),
                    OwnerSid = Has(row, "owner_sid") ? (byte[])row["owner_sid"] : null,
                    Collation = Text(row, "collation_name"),
                };
                // Replaces any earlier info with one holding only the create date; the next step
                // fills the backup dates.
                database.CreationAndBackupInfo = new DatabaseCreationAndBackupInfo
                {
                    CreateDate = Has(row, "create_date") ? (DateTime)row["create_date"] : default,
                };
            }

            // msdb is not queried on Azure. While both dates stay null, as for a database never
            // backed up, each call runs this query again.
            if (!azure && database.CreationAndBackupInfo!.FullBackupDate == null && database.CreationAndBackupInfo.LogBackupDate == null)
            {
                using var command = new SqlCommand(BackupSql);
                command.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = database.Name;
                DataTable? table = SqlUtil.executeQuerySingleResultSet(connection, command, ref err);
                if (table == null)
                    return;
                if (table.Rows.Count > 0)
                {
                    // as DateTime? turns the DBNull of an absent backup into null.
                    database.CreationAndBackupInfo.FullBackupDate = table.Rows[0]["full_backup"] as DateTime?;
                    database.CreationAndBackupInfo.LogBackupDate = table.Rows[0]["log_backup"] as DateTime?;
                }
            }

            if (database.Files == null)
            {
                // sys.database_files and FILEPROPERTY read the current database, so the statement
                // runs through that database's sp_executesql.
                using var command = CommandInDatabase(database.Name, FilesSql);
                DataTable? table = SqlUtil.executeQuerySingleResultSet(connection, command, ref err);
                if (table == null)
                    return;
                // Files come in file_id order.
                database.Files = table.Rows.Cast<DataRow>().Select(row => ReadFile(database, row)).ToList();
            }

            // tempdb's tables are never read; its Tables stays null.
            if (database.Tables == null && !database.IsTempDb)
            {
                // InDatabase fills {0} with string.Format, so the query text may hold no other
                // braces.
                DataTable? table = SqlUtil.executeQuerySingleResultSet(connection, InDatabase(database.Name, TablesSql), ref err);
                if (table == null)
                    return;
                // RowCount is null when the sum over partitions is NULL. SizeBytes is total pages
                // * 8192, e.g. 16 pages gives 131072, and is 0 when NULL.
                database.Tables = table.Rows.Cast<DataRow>().Select(row => new Table(database, (string)row["schema_name"], (string)row["name"])
                {
                    TableId = Convert.ToInt32(row["object_id"]),
                    CreationDate = (DateTime)row["create_date"],
                    RowCount = row.IsNull("row_count") ? null : Convert.ToInt64(row["row_count"]),
                    SizeBytes = row.IsNull("size_bytes") ? 0 : Convert.ToInt64(row["size_bytes"]),
                }).ToList();
            }
        }
    }

    /// <summary>A size in MB rounded up to a whole number of 64 MB steps (e.g. 950 gives 960).</summary>
    public static decimal RoundIdealTotalSpace(int mb) => (mb + 63) / 64 * 64;

    /// <summary>
    /// A command that runs <paramref name="statement"/> in the named database (through that
    /// database's sp_executesql, as FILEPROPERTY reads the current database), so the connection's
    /// own database does not change.
    /// </summary>
    private static SqlCommand CommandInDatabase(string databaseName, string statement)
    {
        // Bracketing lets a database name with spaces or ']' be used as a three-part name prefix.
        var command = new SqlCommand("EXEC " + Bracket(databaseName) + ".sys.sp_executesql @stmt;");
        // Size -1 is nvarchar(max), so the statement is not cut to a fixed length.
        command.Parameters.Add("@stmt", SqlDbType.NVarChar, -1).Value = statement;
        return command;
    }

    /// <summary>A catalog query with its {0} replaced by the bracketed database name.</summary>
    internal static string InDatabase(string databaseName, string sql) => string.Format(sql, Bracket(databaseName));

    /// <summary>
    /// A ']' inside the name is doubled, e.g. a]b becomes [a]]b], so the name cannot end the
    /// identifier early.
    /// </summary>
    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    private static DatabaseFile ReadFile(Database database, DataRow row)
    {
        // growth counts 8 KB pages, or whole percent when is_percent_growth is set; 0 means
        // autogrowth is off. For example, 8192 pages give 67108864 bytes, or 64 MB.
        int growth = Convert.ToInt32(row["growth"]);
        bool percent = Convert.ToBoolean(row["is_percent_growth"]);
        decimal size = Convert.ToDecimal(row["size_mb"]);
        decimal used = Convert.ToDecimal(row["used_mb"]);
        return new DatabaseFile
        {
            OwningDatabase = database,
            Name = (string)row["name"],
            Type = (string)row["type_desc"] == "LOG" ? DatabaseFile.FileType.LOG : DatabaseFile.FileType.DATA,
            FileGroupName = (string)row["filegroup_name"],
            Path = (string)row["physical_name"],
            SizeMb = size,
            SpaceUsedMb = used,
            FreeSpaceMb = size - used,
            IsGrowthPercent = percent,
            IsAutoGrowthEnabled = growth > 0,
            GrowthPercent = percent ? growth : 0,
            GrowthBytes = percent ? 0 : growth * 8192L,
            GrowthMb = percent ? 0 : growth * 8m / 1024m,
        };
    }

    /// <summary>
    /// False for a column the result lacks as well as for NULL, so one reader works across server
    /// versions.
    /// </summary>
    private static bool Has(DataRow row, string column) => row.Table.Columns.Contains(column) && !row.IsNull(column);

    private static bool Bool(DataRow row, string column) => Has(row, column) && Convert.ToBoolean(row[column]);

    private static string Text(DataRow row, string column) => Has(row, column) ? row[column].ToString()! : "";
}

/*
 * Loads a SQL Server instance's details once per Instance object, running a fixed series of
 * queries on the given connection: server properties, sys.dm_os_sys_info, sys.configurations, the
 * global trace flags (skipped for Azure databases) and the accessible online databases. Each step
 * writes into the Instance as soon as its result arrives. The whole series runs under a lock on
 * the instance, and PropertiesRetrieved is set only after the last step. A query that returns null
 * therefore ends the call with the flag still false, and the next call starts again from the first
 * query. IsTraceFlagEnabled answers only from the flags gathered here.
 */
using System.Data;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;

namespace Alvavan.Shared.Utility;

/// <summary>Reads an instance's properties, configuration, trace flags and database list from SQL Server.</summary>
public static class InstanceUtil
{
    /// <summary>
    /// SERVERPROPERTY returns sql_variant, so each value is converted to nvarchar(128). This makes
    /// the columns plain strings that the "as string" reads below can take.
    /// </summary>
    private const string PropertiesSql =
        "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ServerName')) AS ServerName, "
        + "CONVERT(nvarchar(128), SERVERPROPERTY('Edition')) AS Edition, "
        + "CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')) AS ProductVersion, "
        + "CONVERT(nvarchar(128), SERVERPROPERTY('Collation')) AS Collation;";

    // Every column, as its set differs between versions; what a version lacks stays at its default.
    private const string SysInfoSql = "SELECT * FROM sys.dm_os_sys_info;";

    /// <summary>
    /// value and value_in_use are sql_variant too; converting them to int in SQL gives
    /// Convert.ToInt32 a plain integer to read.
    /// </summary>
    private const string ConfigurationSql =
        "SELECT name, CONVERT(int, value) AS value, CONVERT(int, value_in_use) AS value_in_use FROM sys.configurations;";

    /// <summary>
    /// TRACESTATUS(-1) lists the globally enabled flags with TraceFlag, Status, Global and Session
    /// columns. NO_INFOMSGS keeps the informational message out of the results.
    /// </summary>
    private const string TraceFlagsSql = "DBCC TRACESTATUS(-1) WITH NO_INFOMSGS;";

    /// <summary>
    /// database_id 2 is tempdb, which is kept apart in TempDB. Offline databases and those the
    /// login cannot open are skipped, and the names come back sorted.
    /// </summary>
    private const string DatabasesSql =
        "SELECT name FROM sys.databases WHERE database_id <> 2 AND state_desc = N'ONLINE' AND HAS_DBACCESS(name) = 1 ORDER BY name;";

    /// <summary>
    /// Reads the instance's properties and lists its databases (tempdb apart, in TempDB), unless
    /// that was done already. The server's kind is set from its edition and version.
    /// </summary>
    public static void EnsureInstancePropertiesRetrieved(Instance instance, ConnectionState connection, ref string? err)
    {
        // Concurrent callers queue here, and a caller that enters after a complete run returns at
        // once.
        lock (instance)
        {
            if (instance.PropertiesRetrieved)
                return;

            DataTable? properties = SqlUtil.executeQuerySingleResultSet(connection, PropertiesSql, ref err);
            if (properties == null || properties.Rows.Count == 0)
                return;
            DataRow row = properties.Rows[0];
            // A NULL ServerName arrives as DBNull, and "as string" turns it into null, so the
            // existing Name is kept; the other properties fall back to "".
            instance.Name = row["ServerName"] as string ?? instance.Name;
            instance.Edition = row["Edition"] as string ?? "";
            instance.ProductVersion = row["ProductVersion"] as string ?? "";
            instance.Collation = row["Collation"] as string ?? "";
            // The server type must be set before the azure test, because that test decides whether
            // trace flags and tempdb are read.
            instance.Server.ServerType = SqlUtil.WorkOutServerTypeFromVersion(instance.Edition, instance.ProductVersion);
            bool azure = instance.Server.ServerType == ServerType.AzureDb;

            DataTable? sysInfo = SqlUtil.executeQuerySingleResultSet(connection, SysInfoSql, ref err);
            if (sysInfo == null)
                return;
            // An empty result is accepted and simply leaves the system figures at their defaults;
            // only a null result stops the load.
            if (sysInfo.Rows.Count > 0)
                ReadSysInfo(instance, sysInfo.Rows[0]);

            DataTable? configuration = SqlUtil.executeQuerySingleResultSet(connection, ConfigurationSql, ref err);
            if (configuration == null)
                return;
            foreach (DataRow config in configuration.Rows)
                instance.SetConfigurationValue((string)config["name"], Convert.ToInt32(config["value"]), Convert.ToInt32(config["value_in_use"]));

            if (!azure)
            {
                DataTable? flags = SqlUtil.executeQuerySingleResultSet(connection, TraceFlagsSql, ref err);
                if (flags == null)
                    return;
                foreach (DataRow flag in flags.Rows)
                {
                    // Only flags that are both global and on are kept. For example, a row with
                    // Global 1 and Status 0 is ignored.
                    if (Convert.ToInt32(flag["Global"]) == 1 && Convert.ToInt32(flag["Status"]) == 1)
                        instance.TraceFlags.Add(Convert.ToInt16(flag["TraceFlag"]));
                }
            }

            List<string>? names = SqlUtil.ExecuteQueryForListOfStrings(connection, DatabasesSql, ref err);
            if (names == null)
                return;
            // Each successful run replaces the list, and every Database is tied to the same Server
            // object as the instance.
            instance.Databases = names.Select(name => new Database(name) { Server = instance.Server }).ToList();
            instance.TempDB = azure ? null : new Database("tempdb") { Server = instance.Server, IsTempDb = true };
            // This is set last so that any early return above leaves the load to be repeated.
            instance.PropertiesRetrieved = true;
        }
    }

    /// <summary>Whether a trace flag is on for the whole instance.</summary>
    public static bool IsTraceFlagEnabled(Instance instance, short traceFlag) => instance.TraceFlags.Contains(traceFlag);

    /// <summary>
    /// Each column goes through Has, so a column that this server version lacks, or that holds
    /// NULL, leaves 0 or "" instead of throwing.
    /// </summary>
    private static void ReadSysInfo(Instance instance, DataRow row)
    {
        instance.CpuCores = Int(row, "cpu_count");
        instance.MaxWorkerCount = Int(row, "max_workers_count");
        instance.SocketCount = Int(row, "socket_count");
        instance.Numas = Int(row, "numa_node_count");
        instance.MemoryModelDesc = Text(row, "sql_memory_model_desc");
        instance.AffinityTypeDesc = Text(row, "affinity_type_desc");
        // Memory in KB is divided by 1024² to give GB, e.g. 16777216 KB gives 16. The byte count
        // read instead is divided by 1024³.
        if (Has(row, "physical_memory_kb"))
            instance.PhysicalMemGb = Convert.ToDecimal(row["physical_memory_kb"]) / (1024m * 1024m);
        else if (Has(row, "physical_memory_in_bytes"))
            instance.PhysicalMemGb = Convert.ToDecimal(row["physical_memory_in_bytes"]) / (1024m * 1024m * 1024m);
        if (Has(row, "sqlserver_start_time"))
            instance.StartDateTime = (DateTime)row["sqlserver_start_time"];
    }

    /// <summary>
    /// True only when the column exists in the result and holds a non-NULL value.
    /// </summary>
    private static bool Has(DataRow row, string column) => row.Table.Columns.Contains(column) && !row.IsNull(column);

    private static int Int(DataRow row, string column) => Has(row, column) ? Convert.ToInt32(row[column]) : 0;

    private static string Text(DataRow row, string column) => Has(row, column) ? row[column].ToString()! : "";
}

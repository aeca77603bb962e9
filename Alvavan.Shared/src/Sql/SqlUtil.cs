using System.Data;
using Alvavan.Shared.Estate.Resources;
using Microsoft.Data.SqlClient;

namespace Alvavan.Shared.Sql;

/// <summary>
/// Runs T-SQL on a <see cref="ConnectionState"/> over Microsoft.Data.SqlClient. The methods that take
/// <c>ref string err</c> return null (or 0, false) on failure and put the server's message in err.
/// </summary>
public static class SqlUtil
{
    /// <summary>Opens a connection, in <paramref name="database"/> when one is named; a failure is kept in Error.</summary>
    public static ConnectionState CreateConnection(string applicationName, string connectionString, string? database = null)
    {
        var builder = new SqlConnectionStringBuilder(connectionString) { ApplicationName = applicationName };
        if (!string.IsNullOrEmpty(database))
            builder.InitialCatalog = database;
        var state = new ConnectionState(connectionString, new SqlConnection(builder.ConnectionString));
        try
        {
            state.Connection.Open();
            using var command = new SqlCommand("SELECT @@SPID, CONVERT(nvarchar(128), SERVERPROPERTY('MachineName')), "
                + "CONVERT(nvarchar(128), SERVERPROPERTY('Edition')), CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion'))", state.Connection);
            using SqlDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                state.Spid = Convert.ToInt32(reader.GetValue(0));
                state.MachineName = reader.IsDBNull(1) ? null : reader.GetString(1);
                state.ServerType = WorkOutServerTypeFromVersion(reader.GetString(2), reader.GetString(3));
            }
        }
        catch (Exception ex)
        {
            state.Error = ex.Message;
            state.Connection.Close();
        }
        return state;
    }

    /// <summary>All the result sets of <paramref name="query"/>; throws on error.</summary>
    public static DataSet? ExecuteQuery(string query, ConnectionState connection)
    {
        using var command = new SqlCommand(query, connection.Connection);
        return Fill(connection, command);
    }

    /// <summary>All the result sets of a command (with its parameters), run on this connection.</summary>
    public static DataSet? ExecuteQuery(SqlCommand command, ConnectionState connection, ref string? err)
    {
        try
        {
            command.Connection = connection.Connection;
            return Fill(connection, command);
        }
        catch (Exception ex)
        {
            err = ex.Message;
            return null;
        }
    }

    public static DataTable? executeQuerySingleResultSet(ConnectionState connection, string sql, ref string? err)
    {
        using var command = new SqlCommand(sql);
        return executeQuerySingleResultSet(connection, command, ref err);
    }

    /// <summary>The first result set of a command (with its parameters), run on this connection.</summary>
    public static DataTable? executeQuerySingleResultSet(ConnectionState connection, SqlCommand command, ref string? err)
    {
        DataSet? dataSet = ExecuteQuery(command, connection, ref err);
        if (dataSet == null)
            return null;
        return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
    }

    /// <summary>The first cell as an int; 0 when there is no row or the cell is NULL.</summary>
    public static int executeQuerySingleCellResultInt(ConnectionState connection, string sql, ref string? err)
    {
        object? value = FirstCell(connection, sql, ref err);
        return value == null ? 0 : Convert.ToInt32(value);
    }

    /// <summary>The first cell as text; null when there is no row or the cell is NULL.</summary>
    public static string? executeQuerySingleCellResultString(ConnectionState connection, string sql, ref string? err) =>
        FirstCell(connection, sql, ref err)?.ToString();

    /// <summary>The first column of every row, as text (NULL as null).</summary>
    public static List<string>? ExecuteQueryForListOfStrings(ConnectionState connection, string sql, ref string? err)
    {
        DataTable? table = executeQuerySingleResultSet(connection, sql, ref err);
        return table?.Rows.Cast<DataRow>().Select(r => r.IsNull(0) ? null! : r[0].ToString()!).ToList();
    }

    public static bool ExecuteQueryNoResultSet(ConnectionState connection, string sql, ref string? err)
    {
        try
        {
            lock (connection)
            {
                using var command = new SqlCommand(sql, connection.Connection);
                command.ExecuteNonQuery();
            }
            return true;
        }
        catch (Exception ex)
        {
            err = ex.Message;
            return false;
        }
    }

    /// <summary>The names of the instance's databases (only those online when <paramref name="onlineOnly"/>), by name.</summary>
    public static List<string> SelectListOfDatabases(ConnectionState connection, bool onlineOnly, ref string? err)
    {
        using var command = new SqlCommand("SELECT name FROM sys.databases WHERE @onlineOnly = 0 OR state_desc = N'ONLINE' ORDER BY name;");
        command.Parameters.Add("@onlineOnly", SqlDbType.Bit).Value = onlineOnly;
        DataTable? table = executeQuerySingleResultSet(connection, command, ref err);
        return table?.Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList() ?? new List<string>();
    }

    /// <summary>
    /// The server's kind from SERVERPROPERTY('Edition') and ('ProductVersion'): Azure editions are
    /// Azure SQL Database, otherwise the major (and for 10, minor) version decides.
    /// </summary>
    public static ServerType WorkOutServerTypeFromVersion(string edition, string version)
    {
        if (edition.IndexOf("Azure", StringComparison.OrdinalIgnoreCase) > -1)
            return ServerType.AzureDb;

        var parsed = new Version(version);
        return parsed.Major switch
        {
            < 9 => ServerType.SqlServerPre2005,
            9 => ServerType.SqlServer2005,
            10 => parsed.Minor >= 50 ? ServerType.SqlServer2008R2 : ServerType.SqlServer2008,
            11 => ServerType.SqlServer2012,
            12 => ServerType.SqlServer2014,
            13 => ServerType.SqlServer2016,
            14 => ServerType.SqlServer2017,
            15 => ServerType.SqlServer2019,
            _ => ServerType.SqlServer2022
        };
    }

    /// <summary>Errors 976 and 978: the database is an availability group replica that cannot be read now.</summary>
    public static bool IsAvailabilityGroupNonReadableError(string message) =>
        message.IndexOf("availability group", StringComparison.OrdinalIgnoreCase) > -1
        && (message.IndexOf("not accessible for queries", StringComparison.OrdinalIgnoreCase) > -1
            || message.IndexOf("application intent is set to read only", StringComparison.OrdinalIgnoreCase) > -1);

    /// <summary>Errors such as 229, 262, 297 and 300: the login lacks a permission.</summary>
    public static bool IsPermissionDeniedError(string message) =>
        message.IndexOf("permission was denied", StringComparison.OrdinalIgnoreCase) > -1
        || message.IndexOf("permission denied", StringComparison.OrdinalIgnoreCase) > -1
        || message.IndexOf("does not have permission", StringComparison.OrdinalIgnoreCase) > -1;

    private static object? FirstCell(ConnectionState connection, string sql, ref string? err)
    {
        DataTable? table = executeQuerySingleResultSet(connection, sql, ref err);
        if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0 || table.Rows[0].IsNull(0))
            return null;
        return table.Rows[0][0];
    }

    private static DataSet Fill(ConnectionState connection, SqlCommand command)
    {
        var dataSet = new DataSet();
        lock (connection)
        {
            using var adapter = new SqlDataAdapter(command);
            adapter.Fill(dataSet);
        }
        return dataSet;
    }
}

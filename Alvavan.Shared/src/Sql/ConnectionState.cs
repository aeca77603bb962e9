using Alvavan.Shared.Estate.Resources;
using Microsoft.Data.SqlClient;

namespace Alvavan.Shared.Sql;

/// <summary>
/// An open (or failed) connection to a SQL Server, made by <see cref="SqlUtil.CreateConnection"/>,
/// with what was learnt on opening it: the session id, the machine name and the server's kind.
/// Queries on one connection are run one at a time, locked on this object.
/// </summary>
public class ConnectionState
{
    public ConnectionState(string connectionString, SqlConnection connection)
    {
        ConnectionString = connectionString;
        Connection = connection;
    }

    public SqlConnection Connection { get; }
    public string ConnectionString { get; }
    public string? MachineName { get; set; }
    public int Spid { get; set; }

    /// <summary>Why the connection could not be opened; null when it was.</summary>
    public string? Error { get; set; }

    public ServerType? ServerType { get; set; }

    public bool IsConnected() => Connection.State == System.Data.ConnectionState.Open;

    public void CloseConnection()
    {
        lock (this)
        {
            Connection.Close();
        }
    }
}

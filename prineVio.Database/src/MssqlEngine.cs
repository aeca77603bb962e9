using System.Collections.Generic;
using System.Data.Common;

using prineVio.Contracts;

using Microsoft.Data.SqlClient;

namespace prineVio.Database;

/// <summary>
/// SQL Server: a collector container IS a user database in <c>sys.databases</c>,
/// scoped by connecting with <c>Initial Catalog</c> set to it.
/// </summary>
internal sealed class MssqlEngine : DatabaseEngine
{
    /// <summary>
    /// database_id &gt; 4 skips the system databases; only online, writable databases the login can
    /// access are listed.
    /// </summary>
    private const string ListDatabasesSql = @"
            SELECT name
            FROM   sys.databases
            WHERE  database_id > 4
              AND  state_desc = 'ONLINE'
              AND  is_read_only = 0
              AND  HAS_DBACCESS(name) = 1";

    public override string ContainerResourceType => "db.mssql.database";

    public override IReadOnlyList<string> PerContainerScopeSegments => ConnectorScript.PerDatabaseScopeSegments;

    public override async Task<IReadOnlyList<string>> ListContainersAsync(string connectionString, CancellationToken ct = default)
    {
        // The session resets LOCK_TIMEOUT on dispose, which runs after the reader and command are
        // disposed.
        await using var session = await MonitoredSqlSession.OpenAsync("mssql", connectionString, ct);
        await using var cmd = session.CreateCommand(
            ListDatabasesSql,
            timeoutSeconds: MonitoredSqlSession.CatalogueCommandTimeoutSeconds,
            lockTimeoutMs: MonitoredSqlSession.MetadataLockTimeoutMs);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var databases = new List<string>();
        while (await reader.ReadAsync(ct))
        {
            // NULL or empty names are skipped rather than guessed into a database name.
            if (!reader.IsDBNull(0) && reader.GetString(0) is { Length: > 0 } name)
                databases.Add(name);
        }

        return databases;
    }

    /// <summary>
    /// Only the catalog changes; the builder may re-serialise the other keywords in its own form.
    /// </summary>
    public override string WithContainer(string connectionString, string container)
        => new SqlConnectionStringBuilder(connectionString)
        {
            InitialCatalog = container
        }.ConnectionString;
}

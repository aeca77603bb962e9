using System.Data.Common;

using Oracle.ManagedDataAccess.Client;

namespace prineVio.Database;

/// <summary>
/// Oracle: a collector container is a pluggable database in <c>V$PDBS</c>, scoped
/// by connecting to its service (<c>SERVICE_NAME</c>).
/// </summary>
internal sealed class OracleEngine : DatabaseEngine
{
    private static readonly string[] Segments = ["pdb"];

    /// <summary>
    /// CON_ID &gt; 2 skips the root and seed containers; only PDBs open for reading are listed.
    /// </summary>
    private const string ListOpenPdbsSql =
        "SELECT NAME FROM V$PDBS WHERE CON_ID > 2 AND OPEN_MODE IN ('READ WRITE', 'READ ONLY')";

    /// <summary>
    /// The match runs up to the next ")", so "(SERVICE_NAME=orcl)" swaps only the value and keeps
    /// the parentheses.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ServiceNamePattern = new(
        @"SERVICE_NAME\s*=\s*[^)]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static readonly System.Text.RegularExpressions.Regex SidPattern = new(
        @"\bSID\s*=\s*[^)]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Easy Connect is [//]host[:port]/service_name[:server]. Anchored to the last
    // segment so a leading // is left alone.
    private static readonly System.Text.RegularExpressions.Regex EasyConnectServicePattern = new(@"/[^/]+$");

    public override string ContainerResourceType => "db.oracle.pdb";

    public override IReadOnlyList<string> PerContainerScopeSegments => Segments;

    /// <remarks>
    /// Deliberately swallows every failure, cancellation included: PDB listing is
    /// opportunistic, and a user who is not permitted to read <c>V$PDBS</c> gets an
    /// empty list.
    /// </remarks>
    public override async Task<IReadOnlyList<string>> ListContainersAsync(string connectionString, CancellationToken ct = default)
    {
        try
        {
            // Connection errors are caught below as well, so an unreachable server also yields an
            // empty list.
            var conn = await DatabaseConnectionFactory.CreateAndOpenAsync("oracle", connectionString, ct);
            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = ListOpenPdbsSql;
                cmd.CommandTimeout = 30;
                await using var reader = await cmd.ExecuteReaderAsync(ct);

                var pdbs = new List<string>();
                while (await reader.ReadAsync(ct))
                {
                    if (!reader.IsDBNull(0) && reader.GetString(0) is { Length: > 0 } name)
                        pdbs.Add(name);
                }
                return pdbs;
            }
            finally
            {
                await conn.DisposeAsync();
            }
        }
        catch
        {
            return [];
        }
    }

    public override string WithContainer(string connectionString, string container)
    {
        var builder = new OracleConnectionStringBuilder(connectionString);
        builder.DataSource = ReplaceServiceInDataSource(builder.DataSource, container);
        return builder.ConnectionString;
    }

    // SERVICE_NAME replacement: handles SERVICE_NAME=, SID=, and Easy Connect
    // (host[:port]/service_name). Replaces the service token in place rather than
    // rebuilding the string, so any host/port portion the caller supplied is
    // preserved verbatim.
    private static string ReplaceServiceInDataSource(string? dataSource, string pdbServiceName)
    {
        // A blank data source becomes the bare service name.
        if (string.IsNullOrWhiteSpace(dataSource))
            return pdbServiceName;

        // SERVICE_NAME is checked before SID, so a descriptor with both has only its SERVICE_NAME
        // replaced.
        var serviceNameMatch = ServiceNamePattern.Match(dataSource);
        if (serviceNameMatch.Success)
        {
            return string.Concat(
                dataSource.AsSpan(0, serviceNameMatch.Index),
                ("SERVICE_NAME=" + pdbServiceName).AsSpan(),
                dataSource.AsSpan(serviceNameMatch.Index + serviceNameMatch.Length));
        }

        // A SID entry is rewritten as SERVICE_NAME, because a PDB is addressed by service, not
        // SID.
        var sidMatch = SidPattern.Match(dataSource);
        if (sidMatch.Success)
        {
            return string.Concat(
                dataSource.AsSpan(0, sidMatch.Index),
                ("SERVICE_NAME=" + pdbServiceName).AsSpan(),
                dataSource.AsSpan(sidMatch.Index + sidMatch.Length));
        }

        // Easy Connect: "host:1521/orcl" becomes "host:1521/PDB1"; a trailing ":server" part is
        // replaced too.
        if (dataSource.Contains('/'))
            return EasyConnectServicePattern.Replace(dataSource, "/" + pdbServiceName);

        // A plain alias with no service token is replaced entirely by the PDB name.
        return pdbServiceName;
    }
}

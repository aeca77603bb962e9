using System.Data.Common;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Probes a connected database server for the attributes that identify its
/// variant (version, edition, host) and builds the connection info shown for it.
/// </summary>
public static class ServerVariantProbe
{
    /// <summary>
    /// Raw attributes keyed as <c>db.{engine}.*</c>. A failing probe query is
    /// swallowed, so a restricted account degrades to just the version the
    /// provider already reported.
    /// </summary>
    public static async Task<Dictionary<string, string>> CollectAttributesAsync(
        DbConnection connection, string normalizedDbType, CancellationToken ct = default)
    {
        var resourceTypeName = "db." + normalizedDbType;
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [resourceTypeName + ".product_version"] = connection.ServerVersion
        };

        if (string.Equals(normalizedDbType, "mssql", StringComparison.OrdinalIgnoreCase))
        {
            // One round trip for the build, engine edition, edition and host
            // identity. SERVERPROPERTY returns NULL for properties the connected
            // variant does not expose, so every column is IsDBNull-guarded.
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText =
                    "SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128)), " +
                    "CAST(SERVERPROPERTY('EngineEdition') AS NVARCHAR(32)), " +
                    "CAST(SERVERPROPERTY('Edition') AS NVARCHAR(256)), " +
                    "CAST(SERVERPROPERTY('ServerName') AS NVARCHAR(256)), " +
                    "CAST(SERVERPROPERTY('MachineName') AS NVARCHAR(256))";
                await using var rdr = await cmd.ExecuteReaderAsync(ct);
                if (await rdr.ReadAsync(ct))
                {
                    if (!rdr.IsDBNull(0)) attrs[resourceTypeName + ".product_version"] = rdr.GetString(0);
                    if (!rdr.IsDBNull(1)) attrs[resourceTypeName + ".engine_edition"] = rdr.GetString(1);
                    if (!rdr.IsDBNull(2)) attrs[resourceTypeName + ".edition"] = rdr.GetString(2);
                    if (!rdr.IsDBNull(3)) attrs[resourceTypeName + ".servername"] = rdr.GetString(3);
                    if (!rdr.IsDBNull(4)) attrs[resourceTypeName + ".machinename"] = rdr.GetString(4);
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }

        if (attrs.TryGetValue(resourceTypeName + ".product_version", out var version1) && !string.IsNullOrEmpty(version1))
            attrs[resourceTypeName + ".major_version"] = ResourceDefaultResolver.MajorOctet(version1);

        return attrs;
    }

    /// <summary>
    /// Only these exact lowercase keys map to a display name. Any other value is returned
    /// unchanged.
    /// </summary>
    public static string FriendlyEngine(string normalizedDbType) => normalizedDbType switch
    {
        "mssql" => "SQL Server",
        "postgres" => "PostgreSQL",
        "mysql" => "MySQL",
        "oracle" => "Oracle",
        _ => normalizedDbType,
    };

    public static ServerConnectionInfoDto BuildInfo(
        string normalizedDbType,
        IReadOnlyDictionary<string, string> resolveAttributes,
        string? serverVersionFallback,
        double latencyMs,
        IReadOnlyList<ResourceDefaultDto> resourceDefaults)
    {
        var resourceTypeName = "db." + normalizedDbType;
        // A null match from the resolver just leaves Label null. The connection info is still
        // built.
        var match = ResourceDefaultResolver.Resolve(resourceDefaults, resolveAttributes);

        // The resolved product_version wins, and serverVersionFallback is used only when it is
        // missing or empty.
        string? version = resolveAttributes.TryGetValue(resourceTypeName + ".product_version", out var v) && !string.IsNullOrEmpty(v)
            ? v
            : serverVersionFallback;

        string? serverName = resolveAttributes.TryGetValue(resourceTypeName + ".servername", out var sn) && !string.IsNullOrEmpty(sn)
            ? sn
            : null;

        return new ServerConnectionInfoDto
        {
            Engine = FriendlyEngine(normalizedDbType),
            Version = version,
            Label = match?.DisplayName,
            LatencyMs = latencyMs,
            ServerName = serverName
        };
    }
}

public sealed record ServerVariantSnapshot(
    IReadOnlyDictionary<string, string>? ResolveAttributes,
    string? ServerVersion,
    string? DataSource)
{
    /// <summary>A snapshot is complete only when the post-connect query
    /// returned at least one attribute, the server reported a version, and
    /// the data source is known.</summary>
    public bool IsComplete =>
        ResolveAttributes is { Count: > 0 }
        && !string.IsNullOrEmpty(ServerVersion)
        && !string.IsNullOrEmpty(DataSource);
}

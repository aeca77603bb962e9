using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using Alvavan.Shared.Logging;

namespace Alvavan.Shared.Utility;

/// <summary>
/// Facts about SQL Server versions. The list of builds and support dates comes from the product's
/// web site: a JSON array with one object per version
/// (<c>Name, Version, MainstreamSupport, ExtendedSupport, UpdateUrl, Updates[{Name, Version, Released, UpdateUrl}]</c>,
/// updates newest first, dates as yyyy-MM-dd). It is fetched once; when it cannot be had the
/// lookups give null.
/// </summary>
public static class SqlServerVersionUtil
{
    /// <summary>Where the build list is read from: <c>PRINEVIO_SQLSERVER_BUILDS_URL</c>, or the product's site.</summary>
    public static string BuildListUrl { get; set; } =
        Environment.GetEnvironmentVariable("PRINEVIO_SQLSERVER_BUILDS_URL") ?? "https://www.alvavan.com/api/GetSqlServerBuilds";

    private static readonly object Sync = new();
    private static JsonArray? _builds;
    private static bool _fetched;

    /// <summary>The entry of the build list for the server's major (and minor) version, or null.</summary>
    public static JsonObject? GetVersionObject(Version version)
    {
        JsonArray? builds = GetBuildList();
        if (builds == null)
            return null;
        foreach (JsonNode? node in builds)
        {
            if (node is JsonObject entry && Version.TryParse(entry["Version"]?.ToString(), out Version? v)
                && v.Major == version.Major && v.Minor == version.Minor)
                return entry;
        }
        return null;
    }

    /// <summary>The end of mainstream support for the version; DateTime.MaxValue when not known.</summary>
    public static DateTime GetMainstreamSupport(Version version) => GetDate(version, "MainstreamSupport");

    /// <summary>The end of extended support for the version; DateTime.MaxValue when not known.</summary>
    public static DateTime GetExtendedSupport(Version version) => GetDate(version, "ExtendedSupport");

    /// <summary>The highest database compatibility level the version supports (its major version times ten).</summary>
    public static byte? GetHighestCompatibilityLevel(Version version) =>
        version.Major >= 8 && version.Major <= 25 ? (byte)(version.Major * 10) : null;

    private static DateTime GetDate(Version version, string key)
    {
        string? text = GetVersionObject(version)?[key]?.ToString();
        return text == null ? DateTime.MaxValue : DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static JsonArray? GetBuildList()
    {
        lock (Sync)
        {
            if (_fetched)
                return _builds;
            _fetched = true;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                string json = client.GetStringAsync(BuildListUrl).GetAwaiter().GetResult();
                _builds = JsonNode.Parse(json) as JsonArray;
            }
            catch (Exception ex)
            {
                SharedLogger.LogWarning("Could not read the SQL Server build list from " + BuildListUrl + ": " + ex.Message);
            }
            return _builds;
        }
    }
}

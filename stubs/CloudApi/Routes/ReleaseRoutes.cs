// Part of the cloud API stand-in: the maker's release-info address that the desktop update check
// (VersionChecker) asks, answered from the seed file's "releases" object (product -> releases), and
// the SQL Server build list that the Advisor's version checks read (SqlServerVersionUtil), the
// seed's "sqlServerBuilds" array.
using System.Text.Json.Nodes;

namespace CloudApi;

public static class ReleaseRoutes
{
    public static void Map(WebApplication app)
    {
        // No API key: the web site answers anyone. Without Version the newest release answers.
        app.MapGet("/api/GetReleaseInfo", (string? productName, string? version, HttpContext http, CloudStore store) =>
        {
            var releases = store.Releases(productName ?? "")
                .Where(r => Version.TryParse((string?)r["version"], out _))
                .OrderByDescending(r => Version.Parse((string)r["version"]!));
            var release = version is null
                ? releases.FirstOrDefault()
                : releases.FirstOrDefault(r => Version.Parse((string)r["version"]!) == (Version.TryParse(version, out var v) ? v : null));
            if (release is null) return Results.NotFound();

            // Addresses given relative to the stand-in are made absolute, as the web site's are.
            var answer = new JsonObject { ["version"] = (string?)release["version"], ["date"] = (string?)release["date"] };
            foreach (var name in new[] { "updateURL", "changesURL", "downloadURL" })
            {
                var address = (string?)release[name] ?? "";
                answer[name] = address.StartsWith('/') ? $"{http.Request.Scheme}://{http.Request.Host}{address}" : address;
            }
            return Results.Json(answer);
        });

        app.MapGet("/api/GetSqlServerBuilds", (CloudStore store) => Results.Json(store.SqlServerBuilds));
    }
}

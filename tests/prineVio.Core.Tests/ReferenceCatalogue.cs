/*
 * Builds a real ReferenceDataCache that loads through an ApiQueryClient whose HttpClient answers
 * from memory, so the cache runs its normal load path over canned JSON. The caller supplies a
 * function from request path to response body, and a null body becomes a 503. The parameterless
 * overload serves the two constants on their endpoints and an empty data array everywhere else.
 */
using System.Net;
using System.Text;
using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Core.Tests;

/// <summary>A reference catalogue loaded the way the program loads it, from JSON the test serves.</summary>
internal static class ReferenceCatalogue
{
    /// <summary>
    /// Types 3, 4 and 5 are hidden from the tree, type 4 has a blank display name, and type 6's
    /// compare definition differs from type 1's only in case.
    /// </summary>
    public const string ResourceTypes = """
        {"data":[
          {"resourceTypeId":1,"resourceTypeName":"db.mssql","displayName":"Server","compareDefinition":"mssql-server"},
          {"resourceTypeId":2,"resourceTypeName":"db.mssql.database","displayName":"Database","compareDefinition":"mssql-db"},
          {"resourceTypeId":3,"resourceTypeName":"cloud.azure.webapp","displayName":"Web app","showInTree":false},
          {"resourceTypeId":4,"resourceTypeName":"host.firewall","displayName":"","showInTree":false},
          {"resourceTypeId":5,"resourceTypeName":"db.mssql.agent","displayName":"Agent","showInTree":false},
          {"resourceTypeId":6,"resourceTypeName":"db.azure.sql","displayName":"Azure SQL","compareDefinition":"MSSQL-SERVER"}
        ]}
        """;

    /// <summary>
    /// Type 1 contains the database and the three hidden types; the database contains only the
    /// hidden web app.
    /// </summary>
    public const string ContainmentRules = """
        {"data":[
          {"parentResourceTypeId":1,"childResourceTypeId":2},
          {"parentResourceTypeId":1,"childResourceTypeId":3},
          {"parentResourceTypeId":1,"childResourceTypeId":4},
          {"parentResourceTypeId":1,"childResourceTypeId":5},
          {"parentResourceTypeId":2,"childResourceTypeId":3}
        ]}
        """;

    /// <summary>
    /// Loading is awaited before the cache is returned. When a load fails, the cache still comes
    /// back and reports IsLoaded as false.
    /// </summary>
    public static async Task<ReferenceDataCache> LoadAsync(Func<string, string?> serve)
    {
        // The base address lets the client resolve relative API paths; no request leaves the
        // process, because the handler answers every one.
        var http = new HttpClient(new Handler(serve)) { BaseAddress = new Uri("http://127.0.0.1/") };
        var cache = new ReferenceDataCache(new ApiQueryClient(http), AfNullLogger<ReferenceDataCache>.Instance);
        await cache.EnsureLoadedAsync();
        return cache;
    }

    /// <summary>
    /// Paths not listed get an empty data array instead of a 503, so those lists load empty and the
    /// load can still succeed.
    /// </summary>
    public static Task<ReferenceDataCache> LoadAsync() => LoadAsync(path => path switch
    {
        "/api/reference/resource-types" => ResourceTypes,
        "/api/reference/containment-rules" => ContainmentRules,
        _ => """{"data":[]}""",
    });

    private sealed class Handler(Func<string, string?> serve) : HttpMessageHandler
    {
        /// <summary>
        /// Only the path is matched, so any query string is ignored.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(serve(request.RequestUri!.AbsolutePath) is { } body
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
    }
}

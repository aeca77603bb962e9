// Part of the cloud API stand-in: the store sync that collectors upload to (gzip bodies are
// unpacked by the request decompression middleware) and the tenant delta pull.
using System.Text.Json.Nodes;

namespace CloudApi;

public static class StoreRoutes
{
    public const int DeltaPageSize = 500;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/store/sync", (JsonObject payload, HttpContext http, CloudStore store, ILogger<CloudStore> log) =>
        {
            var now = DateTime.UtcNow;
            var ids = new JsonArray();
            var dropped = new JsonArray();
            int attributesDropped = 0, metricsDropped = 0, stored = 0;
            lock (store.Gate)
            {
                var tenant = store.Tenant(http.Tenant());
                foreach (var resource in Items(payload, "resources"))
                {
                    var externalId = (string?)resource["externalId"];
                    if (string.IsNullOrEmpty(externalId)) continue;
                    if (tenant.Resources.TryGetValue(externalId, out var known))
                    {
                        resource["resourceId"] = known["resourceId"]!.DeepClone();
                        resource["resourceGuid"] = known["resourceGuid"]!.DeepClone();
                    }
                    else
                    {
                        resource["resourceId"] = tenant.NextResourceId++;
                        if (!Guid.TryParse((string?)resource["resourceGuid"], out var guid) || guid == Guid.Empty)
                            resource["resourceGuid"] = Guid.NewGuid().ToString();
                    }
                    tenant.Resources[externalId] = resource;
                    ids.Add(new JsonObject
                    {
                        ["externalId"] = externalId,
                        ["resourceId"] = resource["resourceId"]!.DeepClone(),
                        ["resourceGuid"] = resource["resourceGuid"]!.DeepClone(),
                    });
                }

                foreach (var attribute in Items(payload, "attributes"))
                {
                    var resource = (string?)attribute["resourceExternalId"] ?? "";
                    var key = (string?)attribute["key"] ?? "";
                    if (!tenant.Resources.ContainsKey(resource))
                    {
                        attributesDropped++;
                        dropped.Add($"attribute '{key}': unknown resource '{resource}'");
                        continue;
                    }
                    if ((bool?)attribute["cleared"] == true)
                    {
                        tenant.Attributes.Remove((resource, key));
                        continue;
                    }
                    attribute["lastUpdatedAtUtc"] = now;
                    tenant.Attributes[(resource, key)] = attribute;
                    stored++;
                    log.LogDebug("  {Resource} {Key} = {Value}", resource, key, (string?)attribute["value"]);
                }

                foreach (var metric in Items(payload, "metrics"))
                {
                    var resource = (string?)metric["resourceExternalId"] ?? "";
                    if (!tenant.Resources.ContainsKey(resource))
                    {
                        metricsDropped++;
                        dropped.Add($"metric '{(string?)metric["name"]}': unknown resource '{resource}'");
                        continue;
                    }
                    tenant.Metrics.Add(metric);
                }
                tenant.Events.AddRange(Items(payload, "events"));
                tenant.Logs.AddRange(Items(payload, "logs"));
                tenant.Scopes.AddRange(Items(payload, "collectedScopes"));
            }

            log.LogInformation("Sync from {Agent}: {Resources} resource(s), {Attributes} attribute(s) stored, {Dropped} dropped, {Metrics} metric(s), {Events} event(s)",
                (string?)payload["agentInstanceId"], ids.Count, stored, attributesDropped + metricsDropped,
                Items(payload, "metrics").Count(), Items(payload, "events").Count());
            return CollectorRoutes.Data(new JsonObject
            {
                ["resourceIds"] = ids,
                ["storeInstanceId"] = store.StoreInstanceId,
                ["attributesDropped"] = attributesDropped,
                ["metricsDropped"] = metricsDropped,
                ["droppedSamples"] = dropped,
            });
        });

        // Attributes changed since the given time, oldest first, a page at a time, each named by
        // its resource's guid and its attribute type.
        api.MapGet("/tenant/deltas", (DateTime? since, int? skip, HttpContext http, CloudStore store) =>
        {
            lock (store.Gate)
            {
                var tenant = store.Tenant(http.Tenant());
                var changed = tenant.Attributes.Values
                    .Where(a => since is null || (DateTime)a["lastUpdatedAtUtc"]! > since.Value.ToUniversalTime())
                    .OrderBy(a => (DateTime)a["lastUpdatedAtUtc"]!)
                    .ToList();
                var page = changed.Skip(skip ?? 0).Take(DeltaPageSize).Select(a => (JsonNode)new JsonObject
                {
                    ["resourceGuid"] = tenant.Resources[(string)a["resourceExternalId"]!]["resourceGuid"]!.DeepClone(),
                    ["attributeTypeId"] = a["attributeTypeId"]?.DeepClone(),
                    ["valueString"] = a["value"]?.DeepClone(),
                    ["observedUtc"] = a["observedUtc"]?.DeepClone(),
                    ["lastUpdatedAtUtc"] = a["lastUpdatedAtUtc"]!.DeepClone(),
                });
                return CollectorRoutes.Data(new JsonObject
                {
                    ["attributes"] = new JsonArray(page.ToArray()),
                    ["total"] = changed.Count,
                    ["hasMore"] = (skip ?? 0) + DeltaPageSize < changed.Count,
                });
            }
        });
    }

    private static IEnumerable<JsonObject> Items(JsonObject payload, string name)
        => payload[name]?.AsArray().OfType<JsonObject>().Select(n => (JsonObject)n.DeepClone()) ?? [];
}

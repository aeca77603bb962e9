// Part of the cloud API stand-in: the store sync that collectors upload to (gzip bodies are
// unpacked by the request decompression middleware; what is synced also lands in the tenant's estate) and the
// tenant delta pull.
using System.Text.Json.Nodes;
using prineVio.Contracts;

namespace CloudApi;

public static class StoreRoutes
{
    public const int DeltaPageSize = 500;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/store/sync", (JsonObject payload, HttpContext http, CloudStore store, EstateStore estates, ILogger<CloudStore> log) =>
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
                estates.Gate.Wait();
                try
                {
                    Join(estates.For(http.Tenant()), tenant, payload, store);
                }
                finally
                {
                    estates.Gate.Release();
                }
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

    /// <summary>A sync also lands in the tenant's estate that the web services read: its resources under their
    /// parents, their typed attributes (a cleared one is removed), metrics and events.</summary>
    private static void Join(Estate estate, TenantData tenant, JsonObject payload, CloudStore store)
    {
        Guid? GuidOf(JsonNode? externalId) =>
            (string?)externalId is { } id && tenant.Resources.TryGetValue(id, out var held) ? Guid.Parse((string)held["resourceGuid"]!) : null;
        // The items of a list whose resource the sync holds, with that resource's guid.
        IEnumerable<(JsonObject Item, Guid Resource)> On(string list, string key) =>
            Items(payload, list).Select(i => (i, GuidOf(i[key]))).Where(x => x.Item2 is not null).Select(x => (x.i, x.Item2!.Value));

        estate.Upsert(On("resources", "externalId").Select(x => new ApiResourceDto
        {
            ResourceGuid = x.Resource,
            Name = (string?)x.Item["name"] ?? "",
            ResourceTypeName = (string?)x.Item["type"],
            ResourceTypeId = (int?)store.Reference("resource-types", "resourceTypeName", (string?)x.Item["type"], "resourceTypeId") ?? 0,
            ParentResourceGuid = GuidOf(x.Item["parentExternalId"]),
            IsActive = true,
        }).ToList());
        foreach (var (a, resource) in On("attributes", "resourceExternalId"))
        {
            // The estate keeps an attribute under its type: the one sent, else the seeded type of its key.
            if (((int?)a["attributeTypeId"] is > 0 and var id ? id : (int?)store.Reference("attribute-types", "attributeTypeName", (string?)a["key"], "attributeTypeId")) is not { } typeId)
                continue;
            if ((bool?)a["cleared"] == true) estate.Attributes.RemoveAll(held => held.ResourceGuid == resource && held.AttributeTypeId == typeId);
            else estate.Upsert([new ApiAttributeDto { ResourceGuid = resource, AttributeTypeId = typeId, ValueString = (string?)a["value"], ObservedUtc = (DateTime?)a["observedUtc"], Source = "Collector" }]);
        }
        estate.Upsert(On("metrics", "resourceExternalId").Select(x => new ApiMetricDto
        {
            ResourceGuid = x.Resource,
            MetricTypeId = (int?)x.Item["metricTypeId"] ?? 0,
            TimestampUtc = (DateTime?)x.Item["timestampUtc"] ?? DateTime.UtcNow,
            Value = (decimal?)x.Item["value"] ?? 0,
        }).ToList());
        estate.Upsert(On("events", "resourceExternalId").Select(x => new ApiEventDto
        {
            EventGuid = (Guid?)x.Item["eventGuid"] is { } guid && guid != Guid.Empty ? guid : Guid.NewGuid(),
            ResourceGuid = x.Resource,
            EventTypeId = (int?)x.Item["eventTypeId"] ?? 0,
            Source = "Collector",
            Category = (string?)x.Item["type"],
            Severity = (string?)x.Item["severity"],
            Title = (string?)x.Item["title"] ?? (string?)x.Item["message"],
            Details = (string?)x.Item["message"],
            IsOpen = (bool?)x.Item["isOpen"] ?? true,
            CreatedAtUtc = (DateTime?)x.Item["timestampUtc"] ?? default,
        }).ToList());
    }

    private static IEnumerable<JsonObject> Items(JsonObject payload, string name)
        => payload[name]?.AsArray().OfType<JsonObject>().Select(n => (JsonObject)n.DeepClone()) ?? [];
}

// Part of the cloud API stand-in: collector registration, heartbeat and the release download.
using System.Text.Json.Nodes;

namespace CloudApi;

public static class CollectorRoutes
{
    public static void Map(RouteGroupBuilder api, WebApplication app)
    {
        api.MapPost("/collectors/register", (JsonObject body, HttpContext http, CloudStore store) =>
        {
            var agentId = (string?)body["agentInstanceId"];
            if (string.IsNullOrEmpty(agentId)) return Results.BadRequest();
            lock (store.Gate)
            {
                if (!store.Collectors.TryGetValue(agentId, out var record))
                    store.Collectors[agentId] = record = new CollectorRecord { TenantGuid = http.Tenant() };
                record.Registration = body;
            }
            if (store.IsRemoved(agentId))
                return Data(new JsonObject { ["accepted"] = false, ["message"] = "This collector was removed by an operator." });

            var response = new JsonObject { ["accepted"] = true };
            if (store.CollectorRelease is { } release
                && Version.TryParse((string?)body["version"], out var running) && release.Version > running)
            {
                response["updateAvailable"] = true;
                response["latestVersion"] = release.Version.ToString();
                response["downloadUrl"] = $"{http.Request.Scheme}://{http.Request.Host}/downloads/{Path.GetFileName(release.File)}";
                response["checksum"] = CloudStore.Sha256Of(release.File);
            }
            return Data(response);
        });

        api.MapPost("/collectors/heartbeat", (JsonObject body, HttpContext http, CloudStore store) =>
        {
            var agentId = (string?)body["agentInstanceId"];
            if (string.IsNullOrEmpty(agentId)) return Results.BadRequest();
            var response = new JsonObject();
            lock (store.Gate)
            {
                if (!store.Collectors.TryGetValue(agentId, out var record))
                    store.Collectors[agentId] = record = new CollectorRecord { TenantGuid = http.Tenant() };
                record.LastHeartbeat = body;
                record.HeartbeatCount++;
                var key = (string?)body["publicKeyPem"];
                if (key is not null)
                {
                    record.PinnedPublicKey ??= key;
                    response["keyAccepted"] = record.PinnedPublicKey == key;
                }
            }
            if (store.IsRemoved(agentId)) response["action"] = "stop";
            if (store.CollectorLogLevel is { } level) response["logLevel"] = level;
            return Data(response);
        });

        // The download URL handed out by register is absolute and carries no API key.
        app.MapGet("/downloads/{name}", (string name, CloudStore store) =>
            store.CollectorRelease is { } release && Path.GetFileName(release.File) == name
                ? Results.File(release.File, "application/octet-stream", name)
                : Results.NotFound());
    }

    /// <summary>Every answer of the API is wrapped as {"data": ...}.</summary>
    public static IResult Data(JsonNode? data) => Results.Json(new JsonObject { ["data"] = data });
}

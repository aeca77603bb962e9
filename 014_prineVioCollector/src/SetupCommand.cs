using System.Text.Json;
using Alvavan.Shared.Logging;
using Microsoft.Extensions.Logging;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;

namespace prineVio.Collector;

/// <summary>
/// "setup --token": keeps the pairing (the cloud address from the settings file, the token as
/// its API key) as the central target, registers with it, then installs the service.
/// </summary>
public static class SetupCommand
{
    public static async Task<bool> RunAsync(CollectorSettings settings, string token, ILoggerFactory loggers,
        Func<string, bool> installService, CancellationToken ct = default)
    {
        var logger = loggers.CreateLogger("prineVio.Collector.Setup");
        var target = new CentralTarget(settings.ApiBaseUrl, token, settings.TenantGuid);
        string agentId;
        using (var store = new CollectorSettingsStore(settings.CacheDbPath, new AfLogger<CollectorSettingsStore>(loggers.CreateLogger<CollectorSettingsStore>())))
        {
            store.Set(CollectorSettingKeys.CentralTargets, JsonSerializer.Serialize(new[] { target }, JsonOptions.Web));
            agentId = settings.ResolveAgentInstanceId(store);
        }
        logger.LogInformation("Pairing with {Url} stored for collector {Agent}", target.ApiBaseUrl, agentId);

        using var registration = new CollectorRegistrationClient(target.ApiBaseUrl, token, target.TenantGuid, agentId,
            new AfLogger<CollectorRegistrationClient>(loggers.CreateLogger<CollectorRegistrationClient>()));
        var response = await registration.RegisterAsync(settings.Targets.Count, ct);
        if (response is not { Accepted: true })
        {
            logger.LogError("Registration failed: {Reason}", response?.Message ?? "the cloud API did not accept the pairing");
            return false;
        }
        logger.LogInformation("Registered with the cloud API");

        var exePath = Environment.ProcessPath!;
        if (!installService(exePath))
        {
            logger.LogError("Could not install the collector service for {Exe} (administrator or root rights are needed)", exePath);
            return false;
        }
        logger.LogInformation("Collector service installed and started");
        return true;
    }
}

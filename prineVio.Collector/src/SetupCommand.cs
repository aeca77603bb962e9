using System.Text.Json;
using Alvavan.Shared.Logging;
using Microsoft.Extensions.Logging;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;

namespace prineVio.Collector;

/// <summary>
/// "setup --token": registers with the cloud address from the settings file, the token as its API
/// key; once that is accepted keeps the pairing as the central target, then installs and starts
/// the service.
/// </summary>
public static class SetupCommand
{
    public static async Task<bool> RunAsync(CollectorSettings settings, string token, ILoggerFactory loggers,
        Func<string, bool> installService, Func<bool> startService, CancellationToken ct = default)
    {
        var logger = loggers.CreateLogger("prineVio.Collector.Setup");
        var target = new CentralTarget(settings.ApiBaseUrl, token, settings.TenantGuid);
        string agentId;
        using (var store = new CollectorSettingsStore(settings.CacheDbPath, new AfLogger<CollectorSettingsStore>(loggers.CreateLogger<CollectorSettingsStore>())))
            agentId = settings.ResolveAgentInstanceId(store);

        using var registration = new CollectorRegistrationClient(target.ApiBaseUrl, token, target.TenantGuid, agentId,
            new AfLogger<CollectorRegistrationClient>(loggers.CreateLogger<CollectorRegistrationClient>()));
        var response = await registration.RegisterAsync(settings.Targets.Count, ct);
        if (response is not { Accepted: true })
        {
            logger.LogError("Registration failed: {Reason}", response?.Message ?? "the cloud API did not accept the pairing");
            return false;
        }
        using (var store = new CollectorSettingsStore(settings.CacheDbPath, new AfLogger<CollectorSettingsStore>(loggers.CreateLogger<CollectorSettingsStore>())))
            store.Set(CollectorSettingKeys.CentralTargets, JsonSerializer.Serialize(new[] { target }, JsonOptions.Web));
        logger.LogInformation("Registered with the cloud API; pairing with {Url} stored for collector {Agent}", target.ApiBaseUrl, agentId);

        // The program itself (its apphost beside the dll), also when it was started as "dotnet prinevio-collector.dll".
        var exePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "prinevio-collector.exe" : "prinevio-collector");
        if (!installService(exePath))
        {
            logger.LogError("Could not install the collector service for {Exe} (administrator or root rights are needed)", exePath);
            return false;
        }
        if (!startService())
        {
            logger.LogError("The collector service is installed but did not start (see its status and log in the service manager)");
            return false;
        }
        logger.LogInformation("Collector service installed and started");
        return true;
    }
}

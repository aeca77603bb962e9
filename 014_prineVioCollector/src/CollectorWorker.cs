using System.Runtime.InteropServices;
using Alvavan.Shared.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Host;
using prineVio.Collector.Core.Logging;
using prineVio.Collector.Core.Models;
using prineVio.Collector.Core.Sync;
using prineVio.Contracts;
using prineVio.Database;

namespace prineVio.Collector;

/// <summary>
/// "run": recovers a pending self-update, registers, then on each cycle loads the reference
/// data, collects every database target and this machine's host scripts, re-collects what the
/// SQL Server targets' change streams report changed, uploads what it collected and sends a
/// heartbeat, until it is stopped or the cloud says "stop".
/// </summary>
public sealed class CollectorWorker(
    CollectorSettings settings,
    ILoggerFactory loggers,
    InMemoryLogBuffer logBuffer,
    DynamicLogLevelSwitch levelSwitch,
    IHostApplicationLifetime lifetime) : BackgroundService
{
    private readonly ILogger _log = loggers.CreateLogger<CollectorWorker>();
    private readonly ScriptRunBuffer _scriptRuns = new();
    private readonly ChangeStreamSupervisor _changes = new(settings.CacheDbPath, loggers);

    private IAfLogger<T> Af<T>() => new AfLogger<T>(loggers.CreateLogger<T>());

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var selfUpdate = new SelfUpdateService(Af<SelfUpdateService>(), new UpdateStateStore(settings.DataDirectory!));
        var recovery = await selfUpdate.RecoverPendingUpdateAsync(ct);
        if (recovery is UpdateRecoveryOutcome.RolledBack or UpdateRecoveryOutcome.Repaired)
        {
            _log.LogWarning("Pending update recovery: {Outcome}; restarting on the restored binaries", recovery);
            SelfUpdateService.RestartService();
        }

        CentralTarget central;
        string agentId;
        int intervalSeconds;
        using (var store = new CollectorSettingsStore(settings.CacheDbPath, Af<CollectorSettingsStore>()))
        {
            central = settings.ResolveCentralTarget(store);
            agentId = settings.ResolveAgentInstanceId(store);
            intervalSeconds = int.TryParse(store.Get(CollectorSettingKeys.IntervalSeconds), out var stored) && stored > 0
                ? stored
                : ConnectorScriptExecutor.DefaultScriptCadenceSeconds;
        }
        if (Guid.TryParse(central.TenantGuid, out var tenant)) GuidUtility.SetTenantSalt(tenant);

        using var registration = new CollectorRegistrationClient(central.ApiBaseUrl, central.ApiKey, central.TenantGuid,
            agentId, Af<CollectorRegistrationClient>(), logBuffer: logBuffer, logLevelSwitch: levelSwitch, scriptRunBuffer: _scriptRuns);
        var registered = await registration.RegisterAsync(settings.Targets.Count, ct);
        if (registered is { Accepted: false })
        {
            lifetime.StopApplication();
            return;
        }
        if (registered is { UpdateAvailable: true, DownloadUrl: { } url }
            && await selfUpdate.ApplyUpdateAsync(url, registered.Checksum, registered.LatestVersion, ct: ct))
        {
            SelfUpdateService.RestartService();
        }

        using var refData = new ApiRefDataClient(central.ApiBaseUrl, central.ApiKey, 30, 15, Af<ApiRefDataClient>(),
            Path.Combine(settings.DataDirectory!, "catalogue-snapshot.json"));
        using var syncHttp = CollectorHttp.Create(central.ApiBaseUrl, TimeSpan.FromSeconds(100));
        CollectorHttp.ApplyCollectorAuth(syncHttp, central.ApiKey, central.TenantGuid, agentId);
        var sync = new CloudSyncClient(syncHttp, logger: loggers.CreateLogger<CloudSyncClient>());
        var runStore = new ScriptRunStore(settings.CacheDbPath, Af<ScriptRunStore>());
        var executor = new ConnectorScriptExecutor(Af<ConnectorScriptExecutor>());
        var dormancy = new AuthDormancyState();
        var committed = false;

        while (!ct.IsCancellationRequested)
        {
            if (!dormancy.IsDormant)
            {
                await refData.RefreshIfNeededAsync(ct);
                var (resources, errors) = await CollectOnceAsync(agentId, refData, executor, runStore, sync, intervalSeconds, ct);
                registration.ReportCollectionStats(resources, errors);
                if (!committed && errors == 0)
                {
                    selfUpdate.CommitPendingUpdate();
                    committed = true;
                }
            }

            var (response, outcome) = await registration.HeartbeatAsync(ct);
            switch (dormancy.RecordHeartbeat(outcome))
            {
                case AuthDormancyTransition.EnteredDormant:
                    _log.LogWarning("The cloud API keeps refusing this collector's key; collection pauses until a heartbeat is accepted again");
                    break;
                case AuthDormancyTransition.ExitedDormant:
                    _log.LogInformation("Heartbeat accepted again; collection resumes");
                    break;
            }
            if (outcome == HeartbeatAuthOutcome.Unauthorized)
                await registration.RegisterAsync(settings.Targets.Count, ct);
            if (string.Equals(response?.Action, "stop", StringComparison.OrdinalIgnoreCase))
            {
                lifetime.StopApplication();
                return;
            }

            try { await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One collection cycle; returns the resources uploaded and the targets or uploads that failed.</summary>
    private async Task<(int Resources, int Errors)> CollectOnceAsync(string agentId, ApiRefDataClient refData,
        ConnectorScriptExecutor executor, ScriptRunStore runStore, CloudSyncClient sync, int intervalSeconds, CancellationToken ct)
    {
        int resources = 0, errors = 0;
        var payloads = new List<(string Target, CollectionPayload Payload)>();
        foreach (var target in settings.Targets.Where(t => t.Enabled))
        {
            try
            {
                var dbType = DatabaseConnectionFactory.Normalize(target.Type);
                PrivilegeProbe probe;
                await using (var conn = await DatabaseConnectionFactory.CreateAndOpenAsync(dbType, target.ConnectionString, ct))
                    probe = await PrivilegeProbe.RunAsync(dbType, conn, ct);
                var relaxable = dbType == "mssql" ? await _changes.ObserveAsync(target, refData.Scripts, ct) : null;
                payloads.Add((target.Name, await executor.ExecuteAsync(target, refData.Scripts, agentId, ct, probe,
                    refData.ResourceDefaults, runStore, scriptCadenceSeconds: intervalSeconds, relaxableScriptIds: relaxable)));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                errors++;
                _log.LogError(ex, "Collection from {Target} failed", target.Name);
            }
        }

        // This machine as a host: its resource, then its host scripts over the local shell (Linux)
        // or WMI (Windows).
        var os = OperatingSystem.IsWindows() ? HostOsFamily.Windows : HostOsFamily.Linux;
        var local = new CollectionPayload { AgentInstanceId = agentId, Source = "collector:localhost" };
        LocalHostProjection.Project(local, Environment.MachineName, os, Environment.ProcessorCount,
            RuntimeInformation.OSArchitecture.ToString());
        payloads.Add((Environment.MachineName, local));
        foreach (var host in HostTargetResolver.ResolveLocalTargets(local.Resources, Environment.MachineName, os))
        {
            var hostPayload = host.OsFamily == HostOsFamily.Linux
                ? await new HostScriptExecutor(Af<HostScriptExecutor>()).ExecuteAsync(host, refData.Scripts, new LocalShellTransport(), DateTime.UtcNow, ct)
                : await new WmiHostExecutor(Af<WmiHostExecutor>()).ExecuteAsync(host, refData.Scripts, new ManagementWmiQueryRunner(), DateTime.UtcNow, ct);
            hostPayload.AgentInstanceId = agentId;
            payloads.Add((host.Name, hostPayload));
        }

        payloads.AddRange(await _changes.RecollectAsync(refData.Scripts, refData.ResourceDefaults, executor, agentId, runStore, intervalSeconds, ct));
        foreach (var (target, payload) in payloads)
        {
            foreach (var run in payload.ScriptRuns)
            {
                _scriptRuns.Add(new CollectorScriptRunDto
                {
                    TargetName = target, ScriptId = run.ScriptId, ScriptTypeId = run.ScriptTypeId,
                    Failed = run.Failed, PermissionDenied = run.PermissionDenied, TimedOut = run.TimedOut,
                    Deferred = run.Deferred, StartedUtc = run.StartedUtc, CompletedUtc = run.CompletedUtc,
                    RowCount = run.RowCount, AttributeCount = run.AttributeCount, ErrorMessage = run.ErrorMessage,
                });
            }
            var upload = await sync.UploadAsync(payload, ct);
            if (upload.Success)
            {
                resources += payload.Resources.Count;
                _log.LogInformation("Uploaded {Resources} resource(s), {Attributes} attribute(s), {Metrics} metric(s) from {Target}; the cloud dropped {Dropped}",
                    payload.Resources.Count, payload.Attributes.Count, payload.Metrics.Count, target, upload.AttributesDropped + upload.MetricsDropped);
            }
            else
            {
                errors++;
                _log.LogWarning("Upload from {Target} failed: {Error}", target, upload.ErrorMessage);
            }
        }
        return (resources, errors);
    }
}

/*
 * Runs the collector as a hosted background loop: after update recovery it resolves the delivery
 * target, agent id and interval once, then repeats register-if-needed, collect, heartbeat and wait
 * until cancelled or told to stop. Each cycle gathers payloads from the enabled database targets,
 * this machine's host scripts and the change-driven re-collections, copies their script runs into
 * a bounded buffer, then hands the payloads to delivery. Delivery first applies the cloud's
 * changes to the SQLite cache, writes the payloads into it and uploads its pending rows in parts.
 * State carried between cycles lives in fields: the change supervisor's queues, the latest target
 * health, the script-run buffer and the time of the last complete delta pull.
 */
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
/// "run": recovers a pending self-update, then on each cycle registers (until the cloud was
/// reached), loads the reference data, collects every database target and this machine's host
/// scripts, and what the SQL Server targets' change streams report changed, into the encrypted
/// cache, uploads what the cache holds pending and sends a heartbeat with the backlog, until it
/// is stopped or the cloud says "stop".
/// </summary>
public sealed class CollectorWorker(
    CollectorSettings settings,
    ILoggerFactory loggers,
    InMemoryLogBuffer logBuffer,
    DynamicLogLevelSwitch levelSwitch,
    IHostApplicationLifetime lifetime) : BackgroundService
{
    private readonly ILogger _log = loggers.CreateLogger<CollectorWorker>();
    /// <summary>
    /// Shared with the registration client as its script-run buffer and filled by every collection
    /// cycle; it holds at most 2000 runs and drops the oldest first.
    /// </summary>
    private readonly ScriptRunBuffer _scriptRuns = new();
    /// <summary>
    /// Created once per worker, so each target's refresh queue survives from one cycle to the next;
    /// its constructor also sets the connection application name when none is set.
    /// </summary>
    private readonly ChangeStreamSupervisor _changes = new(settings.CacheDbPath, loggers);
    /// <summary>
    /// Replaced as a whole at the end of each cycle's target loop rather than changed in place; the
    /// registration client reads it through TargetHealthProvider.
    /// </summary>
    private List<CollectorTargetHealthDto> _targetHealth = [];
    /// <summary>
    /// Null until a delta pull has completed, which makes the first pull ask for everything; it
    /// moves forward only after a pull ends without an unreachable page.
    /// </summary>
    private DateTime? _deltasPulledUtc;

    // Rows read from the cache per type and drain round, and the bounds of one upload part.
    private const int DrainRowsPerType = 5000;
    /// <summary>
    /// These three bounds go to UploadBatchSplitter.Split; rows it returns as quarantined are
    /// marked uploaded without ever being sent.
    /// </summary>
    private const long PartBudgetBytes = 4_000_000;
    private const long QuarantineBytes = 2_000_000;
    private const int MaxRowsPerPart = 5000;

    /// <summary>
    /// Wraps a fresh category logger on each call; the result is handed to each helper object as
    /// its typed logger.
    /// </summary>
    private IAfLogger<T> Af<T>() => new AfLogger<T>(loggers.CreateLogger<T>());

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var selfUpdate = new SelfUpdateService(Af<SelfUpdateService>(), new UpdateStateStore(settings.DataDirectory!));
        var recovery = await selfUpdate.RecoverPendingUpdateAsync(ct);
        // Only these two outcomes restart on the restored binaries; any other outcome goes on in
        // this process.
        if (recovery is UpdateRecoveryOutcome.RolledBack or UpdateRecoveryOutcome.Repaired)
        {
            _log.LogWarning("Pending update recovery: {Outcome}; restarting on the restored binaries", recovery);
            SelfUpdateService.RestartService();
        }

        CentralTarget central;
        string agentId;
        int intervalSeconds;
        // The store is open only while these three values are read; resolving the agent id may
        // write a newly made id into it on first start.
        using (var store = new CollectorSettingsStore(settings.CacheDbPath, Af<CollectorSettingsStore>()))
        {
            central = settings.ResolveCentralTarget(store);
            agentId = settings.ResolveAgentInstanceId(store);
            // A stored interval counts only when it parses and is above zero, so "0", "-5" or a
            // missing value all fall back to DefaultScriptCadenceSeconds.
            intervalSeconds = int.TryParse(store.Get(CollectorSettingKeys.IntervalSeconds), out var stored) && stored > 0
                ? stored
                : ConnectorScriptExecutor.DefaultScriptCadenceSeconds;
        }
        // The tenant salt is set only when the tenant text parses as a GUID; otherwise it is left
        // alone.
        if (Guid.TryParse(central.TenantGuid, out var tenant)) GuidUtility.SetTenantSalt(tenant);

        using var registration = new CollectorRegistrationClient(central.ApiBaseUrl, central.ApiKey, central.TenantGuid,
            agentId, Af<CollectorRegistrationClient>(), logBuffer: logBuffer, logLevelSwitch: levelSwitch, scriptRunBuffer: _scriptRuns);
        // The lambda reads the field at each call, so the cloud always gets the health list of the
        // latest finished cycle.
        registration.TargetHealthProvider = () => _targetHealth;
        CollectorRegistrationResponse? registered = null;

        using var refData = new ApiRefDataClient(central.ApiBaseUrl, central.ApiKey, 30, 15, Af<ApiRefDataClient>(),
            Path.Combine(settings.DataDirectory!, "catalogue-snapshot.json"));
        using var syncHttp = CollectorHttp.Create(central.ApiBaseUrl, TimeSpan.FromSeconds(100));
        CollectorHttp.ApplyCollectorAuth(syncHttp, central.ApiKey, central.TenantGuid, agentId);
        var sync = new CloudSyncClient(syncHttp, logger: loggers.CreateLogger<CloudSyncClient>());
        var runStore = new ScriptRunStore(settings.CacheDbPath, Af<ScriptRunStore>());
        var executor = new ConnectorScriptExecutor(Af<ConnectorScriptExecutor>());
        var dormancy = new AuthDormancyState();
        // Once the first error-free cycle commits the pending update, this flag stops it being
        // committed again during this run.
        var committed = false;

        while (!ct.IsCancellationRequested)
        {
            // Null while the cloud could not be reached: registration is tried again each cycle.
            if (registered is null)
            {
                // An explicit refusal ends the program; a null result just leaves registration to
                // be retried in the next cycle.
                registered = await registration.RegisterAsync(settings.Targets.Count, ct);
                if (registered is { Accepted: false })
                {
                    lifetime.StopApplication();
                    return;
                }
                // Updates are looked for only in cycles that register; both an update flag and a
                // download address are needed, and a failed apply keeps running the current
                // binaries.
                if (registered is { UpdateAvailable: true, DownloadUrl: { } url }
                    && await selfUpdate.ApplyUpdateAsync(url, registered.Checksum, registered.LatestVersion, ct: ct))
                {
                    SelfUpdateService.RestartService();
                }
            }

            // While dormant the collection is skipped but the heartbeat below still goes out,
            // which is how the worker notices that its key is accepted again.
            if (!dormancy.IsDormant)
            {
                try
                {
                    // Refreshed before collecting, so the scripts and resource defaults used by
                    // this cycle are current.
                    await refData.RefreshIfNeededAsync(ct);
                    var (resources, errors) = await CollectOnceAsync(agentId, refData, executor, runStore, registration, sync, intervalSeconds, ct);
                    registration.ReportCollectionStats(resources, errors);
                    if (!committed && errors == 0)
                    {
                        selfUpdate.CommitPendingUpdate();
                        committed = true;
                    }
                }
                catch (Exception ex)
                {
                    // The cycle is the isolation boundary: a cache found damaged mid-cycle is set aside and
                    // the next cycle writes into a fresh one; any other failure ends the run as before.
                    if (!CollectorCacheDb.TryQuarantineCorrupt(settings.CacheDbPath, ex, Af<CollectorWorker>())) throw;
                }
            }

            // Sent after every cycle, whether collection ran, was skipped for dormancy or had its
            // cache quarantined.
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
            // The refused key triggers a new registration, but its result is discarded, so the
            // stored registration is not replaced.
            if (outcome == HeartbeatAuthOutcome.Unauthorized)
                await registration.RegisterAsync(settings.Targets.Count, ct);
            // The action is compared without regard to case; a missing response never stops the
            // worker.
            if (string.Equals(response?.Action, "stop", StringComparison.OrdinalIgnoreCase))
            {
                lifetime.StopApplication();
                return;
            }

            // Cancellation during the wait ends the loop quietly instead of surfacing as an
            // exception.
            try { await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One collection cycle; returns the resources uploaded and the targets or uploads that failed.</summary>
    private async Task<(int Resources, int Errors)> CollectOnceAsync(string agentId, ApiRefDataClient refData,
        ConnectorScriptExecutor executor, ScriptRunStore runStore, CollectorRegistrationClient registration,
        CloudSyncClient sync, int intervalSeconds, CancellationToken ct)
    {
        var errors = 0;
        var payloads = new List<(string Target, CollectionPayload Payload)>();
        var health = new List<CollectorTargetHealthDto>();
        // Disabled targets are skipped entirely and get no health entry.
        foreach (var target in settings.Targets.Where(t => t.Enabled))
        {
            try
            {
                var dbType = DatabaseConnectionFactory.Normalize(target.Type);
                PrivilegeProbe probe;
                // This connection serves only the privilege probe and is disposed before the
                // scripts run.
                await using (var conn = await DatabaseConnectionFactory.CreateAndOpenAsync(dbType, target.ConnectionString, ct))
                    probe = await PrivilegeProbe.RunAsync(dbType, conn, ct);
                // Change streams are observed only for SQL Server targets; for any other type no
                // script interval is relaxed.
                var relaxable = dbType == "mssql" ? await _changes.ObserveAsync(target, refData.Scripts, ct) : null;
                payloads.Add((target.Name, await executor.ExecuteAsync(target, refData.Scripts, agentId, ct, probe,
                    refData.ResourceDefaults, runStore, scriptCadenceSeconds: intervalSeconds, relaxableScriptIds: relaxable)));
                health.Add(new CollectorTargetHealthDto { TargetName = target.Name, Healthy = true });
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Cancellation is excluded by the filter, so a stopping worker leaves the loop
                // instead of counting the target as failed.
                errors++;
                _log.LogError(ex, "Collection from {Target} failed", target.Name);
                // The exception message is scrubbed before it can reach the cloud as health data.
                health.Add(new CollectorTargetHealthDto { TargetName = target.Name, ErrorMessage = LogRedaction.Scrub(ex.Message) });
            }
        }
        _targetHealth = health;

        // This machine as a host: its resource, then its host scripts over the local shell (Linux)
        // or WMI (Windows).
        var os = OperatingSystem.IsWindows() ? HostOsFamily.Windows : HostOsFamily.Linux;
        // The local host payload is built every cycle, even when every database target failed.
        var local = new CollectionPayload { AgentInstanceId = agentId, Source = "collector:localhost" };
        LocalHostProjection.Project(local, Environment.MachineName, os, Environment.ProcessorCount,
            RuntimeInformation.OSArchitecture.ToString());
        payloads.Add((Environment.MachineName, local));
        // The hosts are resolved from the resources just projected for this machine; Linux hosts
        // run over the local shell, others over WMI.
        foreach (var host in HostTargetResolver.ResolveLocalTargets(local.Resources, Environment.MachineName, os))
        {
            var hostPayload = host.OsFamily == HostOsFamily.Linux
                ? await new HostScriptExecutor(Af<HostScriptExecutor>()).ExecuteAsync(host, refData.Scripts, new LocalShellTransport(), DateTime.UtcNow, ct)
                : await new WmiHostExecutor(Af<WmiHostExecutor>()).ExecuteAsync(host, refData.Scripts, new ManagementWmiQueryRunner(), DateTime.UtcNow, ct);
            hostPayload.AgentInstanceId = agentId;
            payloads.Add((host.Name, hostPayload));
        }

        // Runs after this cycle's collection so the refreshes that ObserveAsync queued for this
        // cycle are already in their queues.
        payloads.AddRange(await _changes.RecollectAsync(refData.Scripts, refData.ResourceDefaults, executor, agentId, runStore, intervalSeconds, ct));
        // Each script run is tagged with the name its payload was collected under: a target, the
        // machine or a host.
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
        }
        // The errors returned combine failed targets and failed uploads, so a cycle counts as
        // clean only when both are zero.
        var (resources, failed) = await DeliverAsync(payloads.Select(p => p.Payload), agentId, registration, sync, ct);
        return (resources, errors + failed);
    }

    /// <summary>
    /// Applies what the cloud changed to the encrypted cache, takes the payloads into it, then
    /// uploads the cache's pending rows in byte-bounded parts and reports what stays pending as the
    /// backlog. An upload that fails ends the drain; its rows stay pending for the next cycle.
    /// Returns the resources uploaded and the uploads that failed.
    /// </summary>
    private async Task<(int Resources, int Errors)> DeliverAsync(IEnumerable<CollectionPayload> payloads, string agentId,
        CollectorRegistrationClient registration, CloudSyncClient sync, CancellationToken ct)
    {
        // Both cache handles live for this delivery only and are disposed when it returns.
        using var writer = new SqliteCacheWriter(settings.CacheDbPath, Af<SqliteCacheWriter>());
        using var reader = new SqliteCacheReader(settings.CacheDbPath, Af<SqliteCacheReader>());
        // Cloud changes are applied before the new payloads are written, so both work on the same
        // cache.
        await ApplyDeltasAsync(sync, writer, ct);
        // The cycle's scopes and script coverages have no cache table: they go with the first part uploaded.
        List<EnumeratedScope> scopes = [];
        List<ScriptCoverage> coverages = [];
        foreach (var payload in payloads)
        {
            writer.Write(payload);
            scopes.AddRange(payload.CollectedScopes);
            coverages.AddRange(payload.ScriptCoverages);
        }

        int resources = 0, errors = 0;
        // The drain ends on an empty batch or after the first failed upload.
        for (var drained = false; !drained && errors == 0;)
        {
            var batch = reader.ReadPendingBatchTagged(DrainRowsPerType);
            // An empty batch still goes through the split, which lets pending scopes and coverages
            // leave in an empty part.
            drained = batch.TotalRows == 0;
            var split = UploadBatchSplitter.Split(batch.Resources, batch.Attributes, batch.Metrics, batch.Events, batch.Logs,
                PartBudgetBytes, QuarantineBytes, MaxRowsPerPart);
            if (split.Quarantined.Count > 0)
            {
                _log.LogWarning("{Rows} cached row(s) are too large to upload and are set aside", split.Quarantined.Count);
                // Marking quarantined rows uploaded keeps the next read from returning them again.
                writer.MarkUploaded(split.Quarantined);
            }
            // With no rows but, say, 3 scopes pending, one empty part is sent so the scopes still
            // reach the cloud.
            foreach (var part in split.Parts.Count == 0 && scopes.Count + coverages.Count > 0 ? [new UploadPart()] : split.Parts)
            {
                var payload = new CollectionPayload { AgentInstanceId = agentId, Source = "sqlite-cache", KnownResourceGuids = batch.KnownResourceGuids,
                    CollectedScopes = scopes, ScriptCoverages = coverages };
                payload.Resources.AddRange(part.Resources.Select(x => x.Row));
                payload.Attributes.AddRange(part.Attributes.Select(x => x.Row));
                payload.Metrics.AddRange(part.Metrics.Select(x => x.Row));
                payload.Events.AddRange(part.Events.Select(x => x.Row));
                payload.Logs.AddRange(part.Logs.Select(x => x.Row));
                var upload = await sync.UploadAsync(payload, ct);
                if (!upload.Success)
                {
                    errors++;
                    _log.LogWarning("Upload failed: {Error}; the cached rows stay pending for the next cycle", upload.ErrorMessage);
                    // The remaining parts of this batch are not tried, and the error count stops
                    // the outer loop too.
                    break;
                }
                (scopes, coverages) = ([], []);
                // Attributes the cloud dropped stay pending and are sent again next cycle.
                var attributesAccepted = SyncLatchPolicy.ShouldMarkUploaded(SyncLatchPolicy.Attributes, upload);
                writer.MarkUploaded(part, attributesAccepted, upload.ResourceIds);
                // Rejected attributes stay pending and would come back in the very next batch, so
                // draining stops for this cycle.
                drained |= !attributesAccepted && part.Attributes.Count > 0;
                resources += part.Resources.Count;
                _log.LogInformation("Uploaded {Resources} resource(s), {Attributes} attribute(s), {Metrics} metric(s); the cloud dropped {Dropped}",
                    part.Resources.Count, part.Attributes.Count, part.Metrics.Count, upload.AttributesDropped + upload.MetricsDropped);
            }
        }

        // Counted after the drain, so the reported backlog is what stays for the next cycle.
        var (pending, oldest) = reader.CountPending();
        registration.ReportUploadBacklog(pending, oldest);
        if (pending > 0) _log.LogInformation("{Pending} cached row(s) wait for upload", pending);
        return (resources, errors);
    }

    /// <summary>Pulls what the cloud changed since the last complete pull, page by page, and
    /// applies it to the cached attributes. When the cloud cannot be reached the next cycle pulls
    /// again from the same point.</summary>
    private async Task ApplyDeltasAsync(CloudSyncClient sync, SqliteCacheWriter writer, CancellationToken ct)
    {
        // Taken before the first page, so changes made while paging are asked for again by the
        // next pull.
        var pulledAt = DateTime.UtcNow;
        for (var skip = 0; ;)
        {
            var page = await sync.PullDeltasAsync(_deltasPulledUtc, skip, ct);
            // An unreachable page returns without advancing the pull time; pages already applied
            // are pulled and applied again next cycle.
            if (page is null) return;
            var applied = writer.ApplyDeltas(page.Attributes);
            if (applied.AttributesTouched + applied.Conflicts > 0)
                _log.LogInformation("Cloud changes: {Touched} attribute(s) adopted, {Conflicts} kept as collected, {Skipped} skipped",
                    applied.AttributesTouched, applied.Conflicts, applied.AttributesSkipped);
            skip += page.Attributes.Count;
            // An empty page also ends the loop, even if the cloud says more remain, so paging
            // cannot spin in place.
            if (!page.HasMore || page.Attributes.Count == 0) break;
        }
        _deltasPulledUtc = pulledAt;
    }
}

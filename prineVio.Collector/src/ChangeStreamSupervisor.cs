using Alvavan.Shared.Logging;
using Microsoft.Extensions.Logging;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Change;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using prineVio.Database;

namespace prineVio.Collector;

/// <summary>
/// Change tracking on the SQL Server targets, joined into the collection cycle. Before a target is
/// collected, <see cref="ObserveAsync"/> probes what the server offers, ensures the collector's own
/// event session (else the audit), reads the events since the stored checkpoint and queues the
/// refreshes they route to; it answers the scripts whose relaxed interval is honoured this cycle.
/// After the cycle's collection, <see cref="RecollectAsync"/> re-collects each ready refresh in the
/// scope its events named, for the cycle to upload with its own payloads.
/// </summary>
public sealed class ChangeStreamSupervisor
{
    private readonly ILoggerFactory _loggers;
    private readonly ILogger _log;
    private readonly ChangeCheckpointStore _checkpoints;
    private readonly Dictionary<string, (DatabaseTarget Target, ChangeRefreshQueue Queue)> _queues = new(StringComparer.OrdinalIgnoreCase);
    private int _checkpointResets;

    public ChangeStreamSupervisor(string cacheDbPath, ILoggerFactory loggers)
    {
        _loggers = loggers;
        _log = loggers.CreateLogger<ChangeStreamSupervisor>();
        _checkpoints = new ChangeCheckpointStore(cacheDbPath, Af<ChangeCheckpointStore>());
        // The collector's connections carry this name, and its event session leaves their DDL out.
        DatabaseConnectionFactory.ApplicationName ??= "prinevio-collector";
    }

    private IAfLogger<T> Af<T>() => new AfLogger<T>(_loggers.CreateLogger<T>());

    /// <summary>Reads the target's change streams into its refresh queue; returns the ids of the
    /// scripts whose reconciliation interval the healthy streams stand in for.</summary>
    public async Task<IReadOnlySet<string>> ObserveAsync(DatabaseTarget target, IReadOnlyList<ConnectorScript> scripts, CancellationToken ct)
    {
        var cs = target.ConnectionString;
        var capabilities = await new ChangeSourceCapabilityProbe(Af<ChangeSourceCapabilityProbe>()).ProbeAsync(cs, ct);
        const string session = ChangeSessionInstaller.OwnedSessionName;
        var streams = new List<ChangeStreamDescriptor>();
        var outcome = await new ChangeSessionInstaller(Af<ChangeSessionInstaller>())
            .EnsureAsync(cs, session, capabilities, DatabaseConnectionFactory.ApplicationName!, ct);
        // An installed or current session runs now, though the probe may have seen it stopped.
        if (outcome is SessionInstallOutcome.Installed or SessionInstallOutcome.AlreadyCurrent ? capabilities.CanViewServerState : capabilities.CanRead(session))
            streams.Add(ChangeStreamDescriptor.ForSession(ScriptChangeSource.Realtime, session));
        // An audit installed now is read from the cycle whose probe sees its file path.
        else if (await new ChangeAuditInstaller(Af<ChangeAuditInstaller>()).EnsureAsync(cs, capabilities, ct: ct) is not (AuditInstallOutcome.NotPossible or AuditInstallOutcome.Failed)
                 && capabilities.EnabledAudits.FirstOrDefault(a => capabilities.AuditFilePathFor(a) is not null
                     && ChangeAuditDefinition.DesiredActionGroups.All(g => capabilities.AuditCovers(a, g))) is { } audit)
            streams.Add(ChangeStreamDescriptor.ForAudit(audit, capabilities.AuditFilePathFor(audit)!, capabilities.AuditActionGroups[audit]));

        // Read once a cycle, the events of a whole interval arrive together and coalesce on
        // enqueue, so a normal refresh is ready in the same cycle.
        if (!_queues.TryGetValue(target.Name, out var entry))
            _queues[target.Name] = entry = (target, new ChangeRefreshQueue(normalDebounce: TimeSpan.Zero));
        var router = new ChangeInvalidationRouter(scripts);
        var healthy = new HashSet<ScriptChangeSource>();
        foreach (var stream in streams)
        {
            IChangeSourceReader reader = stream.AuditFilePath is { } path
                ? new SqlAuditFileReader(path, stream.Name, stream.SubscribedActionGroups!, Af<SqlAuditFileReader>())
                : new XelFileReader(stream.Name, ChangeSourceKind.XeOwned, SqlTextPolicy.None, Af<XelFileReader>());
            ChangeReadResult read;
            try
            {
                read = await reader.ReadAsync(cs, _checkpoints.Get(target.Name, reader.SourceKey), ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Change stream {Source} on {Target} could not be read", reader.SourceKey, target.Name);
                continue;
            }
            _checkpoints.Save(target.Name, reader.SourceKey, read.Checkpoint);
            var now = DateTime.UtcNow;
            if (read.CheckpointInvalidated)
            {
                // What changed since the lost checkpoint is unknown: the change-driven scripts are
                // re-collected whole, and the stream earns no relaxation this cycle.
                _log.LogWarning("Change stream {Source} on {Target} restarts from its oldest retained event ({Resets} restart(s) so far); its change-driven scripts are re-collected",
                    reader.SourceKey, target.Name, ++_checkpointResets);
                foreach (var script in router.ChangeDrivenScripts)
                    entry.Queue.Enqueue(new RefreshIntent(script.ScriptTypeId, new ChangeScope(), RefreshPriority.Normal, "checkpoint reset"), now);
                continue;
            }
            healthy.Add(stream.Source);
            foreach (var intent in read.Signals.SelectMany(router.Route))
            {
                if (!entry.Queue.Enqueue(intent, now))
                    _log.LogWarning("The refresh queue of {Target} is full; {Reason} waits for the scheduled collection", target.Name, intent.Reason);
            }
            _log.LogInformation("Read {Signals} change(s) from {Source} on {Target}; {Pending} refresh(es) pending",
                read.Signals.Count, reader.SourceKey, target.Name, entry.Queue.Count);
        }
        var earned = ChangeRelaxationPolicy.Earned(scripts, streams.Select(s => s.Source).ToHashSet());
        return ChangeRelaxationPolicy.HonouredNow(scripts, earned, healthy);
    }

    /// <summary>Runs each ready refresh's scripts again on its target, narrowed to its scope.</summary>
    public async Task<List<(string Target, CollectionPayload Payload)>> RecollectAsync(IReadOnlyList<ConnectorScript> scripts,
        IReadOnlyList<ResourceDefaultDto>? resourceDefaults, ConnectorScriptExecutor executor, string agentId,
        ScriptRunStore? runStore, int intervalSeconds, CancellationToken ct)
    {
        var payloads = new List<(string Target, CollectionPayload Payload)>();
        foreach (var (target, queue) in _queues.Values)
        {
            foreach (var intent in queue.DrainReady(DateTime.UtcNow))
            {
                var routed = scripts.Where(s => s.ScriptTypeId == intent.ScriptTypeId).ToList();
                try
                {
                    payloads.Add((target.Name, await executor.ExecuteAsync(target, routed, agentId, ct,
                        resourceDefaults: resourceDefaults, scriptRunStore: runStore,
                        forceScriptIds: routed.Select(s => s.ScriptId).ToHashSet(), scriptCadenceSeconds: intervalSeconds,
                        changeScope: intent.Scope)));
                    _log.LogInformation("Re-collected {Scripts} on {Target} for the {Scope} {Names}: {Reason}",
                        string.Join(", ", routed.Select(s => s.ScriptId)), target.Name, intent.Scope.ScopeName,
                        string.Join(", ", intent.Scope.DatabaseNames.Concat(intent.Scope.TableNames)), intent.Reason);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _log.LogError(ex, "Re-collecting on {Target} for {Reason} failed", target.Name, intent.Reason);
                }
            }
        }
        return payloads;
    }
}

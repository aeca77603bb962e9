/*
 * Runs a host's active ssh connector scripts through a command transport and collects their
 * results into one new CollectionPayload. The host Resource is added first. Each matching script
 * then runs in turn, and its stdout goes to HostScriptResultMapper, which adds values to that same
 * payload. A ScriptRunRecord is appended for each script with the attribute and event counts it
 * added. A failing script is logged and recorded as failed without stopping the rest, while
 * cancellation propagates to the caller.
 */
using Alvavan.Shared.Logging;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Host;

public sealed class HostScriptExecutor
{
    private readonly IAfLogger<HostScriptExecutor> _logger;

    public HostScriptExecutor(IAfLogger<HostScriptExecutor> logger) => _logger = logger;

    /// <summary>Runs the host's <c>ssh</c> scripts over the transport; every command returns one
    /// JSON value, mapped through the shared <see cref="HostScriptResultMapper"/>.</summary>
    public async Task<CollectionPayload> ExecuteAsync(
        HostTarget target,
        IReadOnlyList<ConnectorScript> scripts,
        IHostCommandTransport transport,
        DateTime timestampUtc,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(scripts);
        ArgumentNullException.ThrowIfNull(transport);
        var payload = new CollectionPayload();

        // Register the host Resource itself so attributes scoped to it persist.
        var hostType = target.OsFamily == HostOsFamily.Linux ? "host.linux" : "host.windows";
        payload.Resources.Add(new Resource
        {
            ExternalId = target.HostExternalId,
            Name = target.Name,
            Type = hostType,
            Source = "host-collector",
            ResourceGuid = target.ResourceGuid,
        });

        // A script's execution resource type only has to start with the host type, so
        // "host.linux.disk" is picked up for a Linux host. The query is lazy and is enumerated
        // once by the loop.
        var applicable = scripts.Where(s =>
            s.IsActive
            && string.Equals(s.ConnectorTypeName, "ssh", StringComparison.OrdinalIgnoreCase)
            && (s.EffectiveExecutionResourceType ?? string.Empty).StartsWith(hostType, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(s.Script));

        // Run records need a Guid even when the target was not promoted from a stored Resource, so
        // an empty ResourceGuid falls back to one derived from the host external id.
        var hostResourceGuid = target.ResourceGuid != Guid.Empty
            ? target.ResourceGuid
            : GuidUtility.FromTenantKey(target.HostExternalId);
        var ran = 0;
        foreach (var script in applicable)
        {
            ct.ThrowIfCancellationRequested();
            var startedUtc = DateTime.UtcNow;
            // Counts are taken before the script runs so each run record reports only what this
            // script added; for example, 12 attributes before and 15 after gives 3.
            var attributesBefore = payload.Attributes.Count;
            var eventsBefore = payload.Events.Count;

            try
            {
                var output = await transport.RunCommandAsync(script.Script, ct);
                var mapped = HostScriptResultMapper.Map(script, output, target.HostExternalId, timestampUtc, payload);

                // Map returns how many values it produced. Non-blank output that yields none
                // usually means the script printed something other than a single JSON value, so a
                // sample truncated to 200 characters is logged.
                if (mapped == 0 && !string.IsNullOrWhiteSpace(output))
                {
                    _logger.LogWarning(
                        "Host script '{Script}' on {Host} produced output that mapped to no attributes/metrics — expected a single JSON value on stdout. First 200 chars: {Sample}",
                        script.ScriptId, target.Name,
                        output.Length > 200 ? output[..200] : output);
                }

                // Only scripts that finish without throwing count toward ran; failed ones still
                // get a run record.
                ran++;
                payload.ScriptRuns.Add(NewRun(script, hostResourceGuid, startedUtc,
                    payload.Attributes.Count - attributesBefore,
                    payload.Events.Count - eventsBefore, errorMessage: null));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the whole collection stops, and the cancelled script
                // gets no run record.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Host script '{Script}' failed on {Host}", script.ScriptId, target.Name);
                // The deltas still count anything the mapper added before the exception, so a
                // failed run can report non-zero attributes or events.
                payload.ScriptRuns.Add(NewRun(script, hostResourceGuid, startedUtc,
                    payload.Attributes.Count - attributesBefore,
                    payload.Events.Count - eventsBefore,
                    PayloadBuilder.FormatFailureDetails([ex.Message])));
            }
        }

        _logger.LogInformation(
            "Host collection on {Host}: ran {Ran} script(s), {Attr} attribute(s), {Met} metric(s)",
            target.Name, ran, payload.Attributes.Count, payload.Metrics.Count);

        return payload;
    }

    /// <summary>
    /// Builds a run record and is shared with WmiHostExecutor. Failed is true exactly when an error
    /// message is given, and CompletedUtc is stamped at the moment of this call.
    /// </summary>
    internal static ScriptRunRecord NewRun(
        ConnectorScript script,
        Guid hostResourceGuid,
        DateTime startedUtc,
        int attributeCount,
        int eventCount,
        string? errorMessage) =>
        new()
        {
            ResourceGuid = hostResourceGuid,
            ScriptTypeId = script.ScriptTypeId,
            ScriptId = script.ScriptId,
            Failed = errorMessage is not null,
            StartedUtc = startedUtc,
            CompletedUtc = DateTime.UtcNow,
            AttributeCount = attributeCount,
            EventCount = eventCount,
            ErrorMessage = errorMessage,
        };
}

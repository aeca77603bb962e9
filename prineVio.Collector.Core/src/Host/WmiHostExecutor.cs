/*
 * Runs a Windows host's active wmi connector scripts through a query runner and maps each returned
 * row into one new CollectionPayload. Scripts without attribute mappings are skipped entirely. For
 * the rest, HostChildResolver routes every row to a target external id, and rows it cannot place
 * are dropped. Run records, failure logging and cancellation follow HostScriptExecutor and reuse
 * its NewRun. MapRow turns each mapped cell into an optional number and text and hands both to
 * PayloadBuilder.
 */
using System.Globalization;
using Alvavan.Shared.Logging;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Host;

/// <summary>Runs each connector script's WQL through the runner and maps CIM properties via
/// <see cref="AttributeMapping.Column"/>. Discovery scripts resolve each row to a child Resource.</summary>
public sealed class WmiHostExecutor
{
    private readonly IAfLogger<WmiHostExecutor> _logger;

    public WmiHostExecutor(IAfLogger<WmiHostExecutor> logger) => _logger = logger;

    public async Task<CollectionPayload> ExecuteAsync(
        HostTarget target,
        IReadOnlyList<ConnectorScript> scripts,
        IWmiQueryRunner runner,
        DateTime timestampUtc,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(scripts);
        ArgumentNullException.ThrowIfNull(runner);
        var payload = new CollectionPayload();

        // Register the host itself so attributes scoped to it persist (mirrors HostScriptExecutor).
        payload.Resources.Add(new Resource
        {
            ExternalId = target.HostExternalId,
            Name = target.Name,
            Type = "host.windows",
            Source = "host-collector",
            ResourceGuid = target.ResourceGuid,
        });

        // This is the same prefix filter as the ssh path but fixed to host.windows, whatever the
        // target's OsFamily.
        var applicable = scripts.Where(s =>
            s.IsActive
            && string.Equals(s.ConnectorTypeName, "wmi", StringComparison.OrdinalIgnoreCase)
            && (s.EffectiveExecutionResourceType ?? string.Empty).StartsWith("host.windows", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(s.Script));

        var hostResourceGuid = target.ResourceGuid != Guid.Empty
            ? target.ResourceGuid
            : GuidUtility.FromTenantKey(target.HostExternalId);
        var ran = 0;
        foreach (var script in applicable)
        {
            ct.ThrowIfCancellationRequested();
            var maps = script.ResultMapping?.Attributes;
            // A script with no mappings is skipped before any query runs, so it gets no run record
            // and does not count toward ran.
            if (maps is null || maps.Count == 0) continue;

            var startedUtc = DateTime.UtcNow;
            var attributesBefore = payload.Attributes.Count;
            var eventsBefore = payload.Events.Count;

            try
            {
                var rows = await runner.QueryAsync(script.Script, ct);
                // Only discovery scripts look up an identity column; for other scripts
                // identityValue stays null and the resolver works from that.
                var identityColumn = script.IsDiscovery ? HostChildResolver.IdentityColumn(script) : null;

                foreach (var row in rows)
                {
                    string? identityValue = null;
                    // A missing or null identity cell leaves identityValue null instead of failing
                    // the row.
                    if (identityColumn is not null && row.TryGetValue(identityColumn, out var idRaw) && idRaw is not null)
                        identityValue = ToStringValue(idRaw);

                    var targetExternalId = HostChildResolver.ResolveTarget(payload, target.HostExternalId, script, identityValue);
                    // A null target means the row cannot be placed, so its values are dropped
                    // while the script still counts as run.
                    if (targetExternalId is null) continue;

                    // The row is written against the resolved target, which for discovery scripts
                    // can be a child Resource rather than the host.
                    MapRow(maps, row, targetExternalId, timestampUtc, payload);
                }

                ran++;
                payload.ScriptRuns.Add(HostScriptExecutor.NewRun(script, hostResourceGuid, startedUtc,
                    payload.Attributes.Count - attributesBefore,
                    payload.Events.Count - eventsBefore, errorMessage: null));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "WMI script '{Script}' failed on {Host}", script.ScriptId, target.Name);
                payload.ScriptRuns.Add(HostScriptExecutor.NewRun(script, hostResourceGuid, startedUtc,
                    payload.Attributes.Count - attributesBefore,
                    payload.Events.Count - eventsBefore,
                    PayloadBuilder.FormatFailureDetails([ex.Message])));
            }
        }

        _logger.LogInformation(
            "WMI host collection on {Host}: ran {Ran} script(s), {Attr} attribute(s), {Met} metric(s)",
            target.Name, ran, payload.Attributes.Count, payload.Metrics.Count);

        return payload;
    }

    private static void MapRow(
        IReadOnlyList<AttributeMapping> maps,
        IReadOnlyDictionary<string, object?> row,
        string hostExternalId,
        DateTime timestampUtc,
        CollectionPayload payload)
    {
        foreach (var m in maps)
        {
            // Mappings without a column, and cells that are absent or null, add nothing.
            if (string.IsNullOrEmpty(m.Column)) continue;
            if (!row.TryGetValue(m.Column, out var raw) || raw is null) continue;

            // A number is produced only for mappings with a positive MetricTypeId and a
            // convertible value, and text is dropped for MetricOnly mappings. For example, raw
            // "42.5" with a metric type gives 42.5 and "42.5".
            double? doubleValue = m.MetricTypeId is > 0 && TryToDouble(raw, out var d) ? d : null;
            string? textValue = m.MetricOnly ? null : ToStringValue(raw);

            // Only the OS architecture attribute is normalized.
            if (textValue is not null
                && string.Equals(m.AttributePath, "host.windows.os_architecture", StringComparison.OrdinalIgnoreCase))
                textValue = NormalizeOsArchitecture(textValue);

            PayloadBuilder.AddMappedValue(payload, hostExternalId, m, doubleValue, textValue, timestampUtc);
        }
    }

    /// <summary>CIM <c>OSArchitecture</c> is the verbose "64-bit"/"ARM 64-bit"; normalize to
    /// X64/X86/Arm64/Arm.</summary>
    private static string NormalizeOsArchitecture(string raw)
    {
        // Exact matches are checked first. "ARM 64-bit" does not equal "64-bit", so it reaches the
        // ARM check and becomes Arm64, and any unrecognized value is returned unchanged.
        if (string.Equals(raw, "64-bit", StringComparison.OrdinalIgnoreCase)) return "X64";
        if (string.Equals(raw, "32-bit", StringComparison.OrdinalIgnoreCase)) return "X86";
        if (raw.Contains("ARM", StringComparison.OrdinalIgnoreCase))
            return raw.Contains("64", StringComparison.Ordinal) ? "Arm64" : "Arm";
        return raw;
    }

    private static bool TryToDouble(object? v, out double d)
    {
        d = 0;
        if (v is null) return false;
        // Strings parse with NumberStyles.Any in invariant culture, so "1,234.5" gives 1234.5.
        // Other values go through Convert, where true gives 1 and an unconvertible value returns
        // false.
        if (v is string s)
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d);

        try
        {
            d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Booleans become lowercase "true" or "false", and formattable values use invariant culture,
    /// so 3.5 renders as "3.5" on any locale.
    /// </summary>
    private static string? ToStringValue(object? v) => v switch
    {
        null => null,
        bool b => b ? "true" : "false",
        string s => s,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };
}

using System.Text.Json;
using prineVio.Collector.Core.Host;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Applies a script's AttributeMapping to JSON stdout rows, appending
/// attributes/metrics to an existing payload under a host-scoped resource.
///
/// Discovery scripts build a child resource per row
/// (database, availability-group, job, …); every other script's rows belong
/// to the host resource. mappedColumnCount counts each metric and attribute
/// added, not distinct columns.
/// </summary>
public static class HostScriptResultMapper
{
    /// <exception cref="ArgumentNullException"><paramref name="script"/> or <paramref name="payload"/> is null.</exception>
    public static int Map(
        ConnectorScript script,
        string stdout,
        string hostExternalId,
        DateTime timestampUtc,
        CollectionPayload payload)
    {
        // Null checks come first so a null script or payload throws even when the stdout or host
        // ID would have made the method return 0.
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(payload);

        // With no attribute mappings there is nothing to produce, so the output is not parsed at
        // all.
        var attributes = script.ResultMapping?.Attributes;
        if (attributes is null || attributes.Count == 0
            || string.IsNullOrWhiteSpace(hostExternalId)
            || string.IsNullOrWhiteSpace(stdout))
            return 0;

        JsonDocument document;
        try
        {
            // A JSON syntax error returns 0 instead of throwing, so one script with bad output
            // does not stop mapping for the others.
            document = JsonDocument.Parse(stdout);
        }
        catch (JsonException)
        {
            // Non-JSON output means the script didn't speak the host contract
            // — nothing to map.
            return 0;
        }

        // The document holds pooled buffers, and each row element reads from it, so it is disposed
        // only after the last row is mapped.
        using (document)
        {
            // A top-level array is taken as one row per element; any other root is taken as a
            // single row, so an object and a one-element array map the same way.
            var rows = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray()
                : Single(document.RootElement);

            // Only discovery scripts resolve an identity column, so for every other script
            // identity stays null and ResolveTarget is called without one.
            var identityColumn = script.IsDiscovery
                ? HostChildResolver.IdentityColumn(script)
                : null;

            var mappedColumnCount = 0;
            foreach (var row in rows)
            {
                // Array elements that are not objects, such as numbers or strings, have no columns
                // and are skipped without counting.
                if (row.ValueKind != JsonValueKind.Object) continue;

                // A missing identity property and an explicit JSON null both leave identity null.
                string? identity = null;
                if (identityColumn is not null
                    && row.TryGetProperty(identityColumn, out var idElement)
                    && idElement.ValueKind != JsonValueKind.Null)
                    identity = ToStringValue(idElement);

                var resourceId = HostChildResolver.ResolveTarget(payload, hostExternalId, script, identity);
                // A row whose target cannot be resolved adds nothing to the count.
                if (resourceId is null) continue;

                foreach (var attr in attributes)
                {
                    // A mapping with no column name cannot match a property and is ignored.
                    if (string.IsNullOrEmpty(attr.Column)) continue;
                    if (!row.TryGetProperty(attr.Column, out var value)
                        || value.ValueKind == JsonValueKind.Null)
                        continue;

                    // A metric value is produced only for mappings with a positive MetricTypeId
                    // whose value converts to a number; otherwise the metric is skipped and the
                    // attribute may still be added.
                    double? metricValue = attr.MetricTypeId is > 0 && TryToDouble(value, out var d) ? d : null;
                    // Metric-only mappings never produce a string, so AddMappedValue adds no
                    // attribute for them.
                    var stringValue = attr.MetricOnly ? null : ToStringValue(value);

                    // Adds 0, 1 or 2 per mapping, so one column can count twice when it yields
                    // both a metric and an attribute.
                    mappedColumnCount += PayloadBuilder.AddMappedValue(
                        payload, resourceId, attr, metricValue, stringValue, timestampUtc);
                }
            }

            return mappedColumnCount;
        }
    }

    /// <summary>
    /// Wraps a non-array root so both shapes go through the same foreach.
    /// </summary>
    private static IEnumerable<JsonElement> Single(JsonElement element)
    {
        yield return element;
    }

    private static bool TryToDouble(JsonElement element, out double result)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                return element.TryGetDouble(out result);
            case JsonValueKind.String:
                // NumberStyles.Any with the invariant culture accepts signs, thousands separators
                // and currency symbols, but parses "1,5" as 15, not 1.5.
                return double.TryParse(
                    element.GetString(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out result);
            // JSON true and false map to 1 and 0 so flag columns can feed a metric.
            case JsonValueKind.True:
                result = 1;
                return true;
            case JsonValueKind.False:
                result = 0;
                return true;
            default:
                // Objects, arrays and nulls are not numbers and produce no metric.
                result = 0;
                return false;
        }
    }

    /// <summary>
    /// Numbers keep their invariant raw text so thresholds like cpu_util do
    /// not pick up "55.20000000000001"-style round-trip noise.
    /// </summary>
    private static string ToStringValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString()!,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => null!,
        _ => element.GetRawText()
    };
}

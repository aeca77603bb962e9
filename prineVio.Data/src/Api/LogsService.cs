/*
 * Reads log records through the shared API client and reshapes each wire row into one of two
 * shapes: a ResourceLog with an attribute bag for a single resource, or a flat LogRow for
 * cross-resource queries where the resource filter is optional. Both reads make a single client
 * call bounded by limit, unlike the drained metric reads. Both also turn the numeric severity into
 * a level through OTelSeverityNumbers.
 */
using Alvavan.Shared.Logging;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using prineVio.Contracts;

namespace prineVio.Data.Api;

public class LogsService : ILogsService
{
    private readonly ApiQueryClient _client;
    private readonly IAfLogger<LogsService> _logger;

    public LogsService(ApiQueryClient client, IAfLogger<LogsService> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<List<ResourceLog>> GetLogsForResourceAsync(
        Guid resourceGuid,
        int? minSeverityNumber = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 1000,
        CancellationToken ct = default)
    {
        var items = await _client.GetLogsAsync(resourceGuid, minSeverityNumber, from, to, 0, limit, ct: ct);
        return items.Select(Map).ToList();
    }

    public async Task<List<LogRow>> QueryLogsAsync(
        Guid? resourceGuid = null,
        int? minSeverityNumber = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 1000,
        CancellationToken ct = default,
        bool throwOnFailure = false)
    {
        var items = await _client.GetLogsAsync(resourceGuid, minSeverityNumber, from, to, 0, limit, ct: ct, throwOnFailure: throwOnFailure);
        // Rows with no resource id get 0, and rows with no name fall back to the resource GUID's
        // text, so every row has a label to display.
        return items.Select(l => new LogRow(
            l.ResourceGuid,
            l.ResourceId ?? 0,
            string.IsNullOrEmpty(l.ResourceName) ? l.ResourceGuid.ToString() : l.ResourceName,
            l.TimestampUtc,
            l.SeverityNumber,
            OTelSeverityNumbers.ToLevel(l.SeverityNumber),
            l.Body,
            l.Source,
            l.ScopeName,
            l.LogGuid)).ToList();
    }

    private static ResourceLog Map(ApiLogDto dto)
    {
        // An empty LogGuid is replaced with a fresh random id, so two reads of the same GUID-less
        // record yield different Ids.
        var log = new ResourceLog
        {
            Id = dto.LogGuid == Guid.Empty ? Guid.NewGuid().ToString() : dto.LogGuid.ToString(),
            Timestamp = dto.TimestampUtc,
            SeverityNumber = OTelSeverityNumbers.ToLevel(dto.SeverityNumber),
            Body = dto.Body ?? string.Empty,
            InstrumentationScopeName = dto.ScopeName
        };
        if (!string.IsNullOrEmpty(dto.Source))
        {
            log.Attributes["log.source"] = dto.Source;
        }
        // Unparseable JSON is swallowed by the catch below, leaving only the log.source entry;
        // JSON keys are written after it, so a JSON key named log.source replaces the Source
        // value.
        if (!string.IsNullOrWhiteSpace(dto.AttributesJson))
        {
            try
            {
                var extra = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(dto.AttributesJson);
                if (extra is not null)
                {
                    foreach (var (key, value) in extra)
                    {
                        log.Attributes[key] = value;
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }
        return log;
    }
}

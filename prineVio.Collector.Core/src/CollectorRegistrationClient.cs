using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Alvavan.Shared.Logging;
using prineVio.Collector.Core.Logging;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Registers the collector with prineVio Cloud on startup.
/// Sends system info and receives actions (stop, sync, update available).
/// </summary>
public class CollectorRegistrationClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _agentInstanceId;
    private readonly Func<string?> _publicKeyProvider;
    private readonly IAfLogger<CollectorRegistrationClient> _logger;
    private readonly InMemoryLogBuffer? _logBuffer;
    private readonly ScriptRunBuffer? _scriptRunBuffer;
    private readonly DynamicLogLevelSwitch? _logLevelSwitch;
    private const int MaxLogsPerHeartbeat = 250;
    /// <summary>
    /// Uptime is measured from construction, not from process start.
    /// </summary>
    private DateTime _startedAt = DateTime.UtcNow;
    private int _lastResourceCount;
    private int _lastErrorCount;
    /// <summary>
    /// Stays null until the first ReportCollectionStats, so early heartbeats and registrations send
    /// no collection time.
    /// </summary>
    private DateTime? _lastCollectionUtc;
    private int? _pendingUploadRows;
    private DateTime? _oldestPendingUtc;

    /// <summary>
    /// Optional snapshot provider for per-target health. Settable after
    /// construction because the registration client may be built before the
    /// metrics collector that supplies the snapshot.
    /// </summary>
    public Func<List<CollectorTargetHealthDto>>? TargetHealthProvider { get; set; }

    public CollectorRegistrationClient(
        string apiUrl,
        string apiKey,
        string? tenantGuid,
        string agentInstanceId,
        IAfLogger<CollectorRegistrationClient> logger,
        Func<string?>? publicKeyProvider = null,
        InMemoryLogBuffer? logBuffer = null,
        DynamicLogLevelSwitch? logLevelSwitch = null,
        ScriptRunBuffer? scriptRunBuffer = null)
    {
        _agentInstanceId = agentInstanceId;
        // Substituting a null-returning delegate lets HeartbeatAsync call it unconditionally; the
        // heartbeat then carries no key.
        _publicKeyProvider = publicKeyProvider ?? (() => null);
        _logger = logger;
        _logBuffer = logBuffer;
        _scriptRunBuffer = scriptRunBuffer;
        _logLevelSwitch = logLevelSwitch;

        // Fixed 15 s timeout; a timeout surfaces as an exception and is reported as a failure, not
        // a hang.
        _http = CollectorHttp.Create(apiUrl, TimeSpan.FromSeconds(15));

        // These defaults apply to every call on this client; X-Agent-Instance-Id is not added
        // here, only carried in the request bodies.
        if (!string.IsNullOrEmpty(apiKey))
        {
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);
        }
        if (!string.IsNullOrEmpty(tenantGuid))
        {
            _http.DefaultRequestHeaders.TryAddWithoutValidation("TenantGuid", tenantGuid);
        }
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Register this collector with prineVio Cloud.
    /// Called once on startup. Also acts as heartbeat.
    /// </summary>
    public async Task<CollectorRegistrationResponse?> RegisterAsync(int targetCount, CancellationToken ct = default)
    {
        try
        {
            CollectorRegistrationDto dto = new()
            {
                AgentInstanceId = _agentInstanceId,
                MachineName = Environment.MachineName,
                OsDescription = RuntimeInformation.OSDescription,
                Version = GetVersion(),
                Platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows" : "linux",
                TargetCount = targetCount,
                LastCollectionUtc = _lastCollectionUtc,
            };

            string json = JsonSerializer.Serialize(dto, JsonOptions.WebExport);

            HttpResponseMessage response = await _http.PostAsync(
                "/api/collectors/register",
                new StringContent(json, Encoding.UTF8, "application/json"),
                ct);

            // Non-success returns null without reading the body, and the status is logged at
            // Warning because registration failures should be visible.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Registration failed: HTTP {Code}", (int)response.StatusCode);
                return null;
            }

            string body = await response.Content.ReadAsStringAsync(ct);
            ApiResponseEnvelope<CollectorRegistrationResponse>? envelope = JsonSerializer
                .Deserialize<ApiResponseEnvelope<CollectorRegistrationResponse>>(body, JsonOptions.WebExport);

            CollectorRegistrationResponse? data = envelope?.Data;
            // A rejection is only logged; the response is still returned so the caller decides
            // what to do with Accepted=false.
            if (data is not null && !data.Accepted)
            {
                _logger.LogWarning("Registration rejected by server: {Message}", data.Message ?? "(no message)");
            }
            else if (envelope is not null && envelope.Data?.UpdateAvailable == true)
            {
                _logger.LogInformation("Update available: v{Version} at {Url}",
                    envelope.Data.LatestVersion, envelope.Data.DownloadUrl);
            }
            // Null when the body has no "data" property or it is null.
            return envelope?.Data;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is swallowed and logged at Debug so a failed
            // registration never stops the service.
            _logger.LogDebug(ex, "Registration failed (non-fatal)");
            return null;
        }
    }

    /// <summary>
    /// Send a heartbeat with current collection stats.
    /// Called after each metric collection cycle.
    /// </summary>
    public async Task<(CollectorHeartbeatResponse? Response, HeartbeatAuthOutcome AuthOutcome)>
        HeartbeatAsync(CancellationToken ct = default)
    {
        // Drain a small batch of log lines so the cloud can show them. We
        // deliberately don't drain everything on every tick — a chatty tick can
        // otherwise blow the request size past the server's JSON limit.
        List<CollectorLogEntryDto>? logsForCloud = null;
        // Draining removes the entries from the buffer, so lines sent in a heartbeat that then
        // fails are lost, not retried.
        List<BufferedLogEntry>? drained = _logBuffer?.DrainUpTo(MaxLogsPerHeartbeat);
        if (drained is { Count: > 0 })
        {
            logsForCloud = new List<CollectorLogEntryDto>(drained.Count);
            foreach (BufferedLogEntry entry in drained)
            {
                logsForCloud.Add(new CollectorLogEntryDto
                {
                    TimestampUtc = entry.TimestampUtc,
                    Level = entry.Level.ToString(),
                    Category = entry.Category,
                    // Scrub immediately before the DTO is built. A handler that
                    // logs a raw connection string (password embedded) must not
                    // survive into the cloud-visible log column.
                    Message = LogRedaction.Scrub(entry.Message),
                    Exception = LogRedaction.Scrub(entry.Exception),
                });
            }
        }

        // Script runs are capped at 500 per heartbeat; as with logs, drained runs are gone even if
        // the post fails.
        List<CollectorScriptRunDto>? scriptRunsForCloud = _scriptRunBuffer?.DrainUpTo(500);

        try
        {
            CollectorHeartbeatDto heartbeat = new()
            {
                AgentInstanceId = _agentInstanceId,
                Version = GetVersion(),
                Status = "running",
                LastCollectionUtc = _lastCollectionUtc,
                ResourceCount = _lastResourceCount,
                ErrorCount = _lastErrorCount,
                UptimeMinutes = (int)(DateTime.UtcNow - _startedAt).TotalMinutes,
                PublicKeyPem = _publicKeyProvider(),
                Logs = logsForCloud,
                Targets = TargetHealthProvider?.Invoke(),
                PendingUploadRows = _pendingUploadRows,
                OldestPendingUtc = _oldestPendingUtc,
                ScriptRuns = scriptRunsForCloud,
            };

            string json = JsonSerializer.Serialize(heartbeat, JsonOptions.WebExport);

            HttpResponseMessage response = await _http.PostAsync(
                "/api/collectors/heartbeat",
                new StringContent(json, Encoding.UTF8, "application/json"), ct);

            // 401 and 403 both collapse into Unauthorized so the caller can
            // recover with a fresh register; anything else is transient.
            if (!response.IsSuccessStatusCode)
            {
                HttpStatusCode code = response.StatusCode;
                // 401 and 403 map to Unauthorized; every other non-success status, e.g. 500 or
                // 429, counts as Transient.
                bool isAuthHead = code is HttpStatusCode.Unauthorized
                                       or HttpStatusCode.Forbidden;
                HeartbeatAuthOutcome outcome = isAuthHead
                    ? HeartbeatAuthOutcome.Unauthorized
                    : HeartbeatAuthOutcome.Transient;
                return (null, outcome);
            }

            string body = await response.Content.ReadAsStringAsync(ct);
            ApiResponseEnvelope<CollectorHeartbeatResponse>? envelope = JsonSerializer
                .Deserialize<ApiResponseEnvelope<CollectorHeartbeatResponse>>(body, JsonOptions.WebExport);

            // The stop action is only logged here; acting on it is left to the caller via the
            // returned response.
            if (string.Equals(envelope?.Data?.Action, "stop", StringComparison.OrdinalIgnoreCase))
                _logger.LogWarning("Heartbeat acknowledged with stop action — operator has removed this collector.");

            // KeyAccepted=false on a successful heartbeat means the server already
            // knows our key fingerprint differs from the one pinned at activation.
            // The heartbeat itself is fine, but we surface a clear warning so the
            // operator knows to act.
            if (envelope?.Data?.KeyAccepted is false)
                _logger.LogWarning(
                    "Cloud rejected our public key — the pinned key on the server side has a different " +
                    "fingerprint. Operator action required: visit the Web UI's Collectors page and either " +
                    "Accept the rotation (if this is a legitimate host rebuild) or rotate the API key (if not).");

            // TrySetFromString receives null when the reply omits a level; the change is only
            // logged when it returns true.
            if (_logLevelSwitch is not null &&
                _logLevelSwitch.TrySetFromString(envelope?.Data?.LogLevel))
            {
                _logger.LogInformation(
                    "Log level set to {Level} by operator",
                    _logLevelSwitch.MinLevel);
            }

            // Authorized is returned even when the body deserializes to no data, so Response may
            // be null with a success outcome.
            return (envelope?.Data, HeartbeatAuthOutcome.Authorized);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Heartbeat failed (non-fatal)");
            // Exceptions, including timeouts and cancellation, count as Transient so they never
            // trigger re-registration.
            return (null, HeartbeatAuthOutcome.Transient);
        }
    }

    /// <summary>
    /// Record collection stats so they're included in the next heartbeat.
    /// </summary>
    public void ReportCollectionStats(int resourceCount, int errorCount)
    {
        // The three fields are written without locking, so a concurrent heartbeat may pair counts
        // from different cycles.
        _lastResourceCount = resourceCount;
        _lastErrorCount = errorCount;
        _lastCollectionUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Report the uploader's backlog — how many rows are waiting to be shipped
    /// to the cloud. <paramref name="oldestPendingUtc"/> is the timestamp of the
    /// oldest unconfirmed row; null when the buffer is empty.
    /// </summary>
    public void ReportUploadBacklog(int pendingRows, DateTime? oldestPendingUtc)
    {
        _pendingUploadRows = pendingRows;
        _oldestPendingUtc = oldestPendingUtc;
    }

    private static string GetVersion()
    {
        // Three-part version, e.g. 1.4.2; "0.0.0" when there is no entry assembly or it has no
        // version.
        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    /// <summary>Local copy of the standard API response envelope for type safety.</summary>
    private class ApiResponseEnvelope<T>
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public T? Data { get; set; }
    }
}

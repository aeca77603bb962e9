using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Diagnostics;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using Microsoft.Extensions.Logging;

namespace prineVio.Collector.Core.Sync;

// ── Cloud sync client ────────────────────────────────────────────────────────────────────

/// <summary>
/// HTTP client for cloud synchronization.
/// Handles gzip compression, retry logic, and error handling.
/// </summary>
public sealed class CloudSyncClient
{
    private readonly HttpClient _http;
    private readonly int _retryAttempts;
    private readonly ILogger? _logger;

    /// <summary>
    /// Creates a new cloud sync client.
    /// </summary>
    public CloudSyncClient(HttpClient http, int retryAttempts = 3, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
        _retryAttempts = Math.Max(1, retryAttempts);
        _logger = logger;
    }

    /// <summary>Pull-phase: what the cloud changed/added for this tenant since our last pull.
    /// Failures other than cancellation (HTTP, network, parse) return null and the collector
    /// pushes without applying.</summary>
    public Task<TenantDeltasDto?> PullDeltasAsync(DateTime? since, CancellationToken ct = default)
        => PullDeltasAsync(since, skip: 0, ct);

    /// <summary>Paginated variant: one page of the delta set starting at <paramref name="skip"/>
    /// rows into that set (<c>?skip=N&amp;since=...</c>). Same failure policy as
    /// <see cref="PullDeltasAsync(DateTime?, CancellationToken)"/>.</summary>
    public async Task<TenantDeltasDto?> PullDeltasAsync(DateTime? since, int skip, CancellationToken ct = default)
    {
        try
        {
            var query = new List<string>(2);
            // Round-trip "O" format keeps full precision and the offset; escaping is needed
            // because it contains ':' and may contain '+'.
            if (since.HasValue) query.Add("since=" + Uri.EscapeDataString(since.Value.ToString("O")));
            // Omitting skip=0 keeps the first-page URL identical to the unpaginated form.
            if (skip > 0) query.Add("skip=" + skip);
            var url = query.Count > 0 ? "/api/tenant/deltas?" + string.Join('&', query) : "/api/tenant/deltas";
            using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogDebug("Pull deltas: HTTP {Status}", (int)response.StatusCode);
                return null;
            }
            var body = await response.Content.ReadFromJsonAsync<ApiResponse<TenantDeltasDto>>(JsonOptions.CaseInsensitive, ct).ConfigureAwait(false);
            return body?.Data;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Pull deltas failed (non-fatal); push proceeds without apply.");
            return null;
        }
    }

    /// <summary>
    /// Uploads a sync payload to the cloud with gzip compression.
    /// </summary>
    public async Task<UploadResult> UploadAsync(CollectionPayload payload, CancellationToken ct = default)
    {
        var result = new UploadResult();

        int? retryAfterMs = null;
        for (var attempt = 1; attempt <= _retryAttempts; attempt++)
        {
            // Each attempt starts without a server hint, so only this attempt's response can set
            // the delay.
            retryAfterMs = null;    // reset per attempt — a stale hint from an earlier 429 must not stretch a later 5xx/exception backoff
            try
            {
                // Serialization and compression are repeated on every attempt, so BytesSent and
                // the gzip size reflect the attempt that produced the final result.
                var json = JsonSerializer.Serialize(payload, JsonOptions.Export);
                var jsonBytes = Encoding.UTF8.GetBytes(json);
                result.BytesSent = jsonBytes.Length;

                // Content-Encoding: gzip must go with the gzipped bytes, otherwise /api/store/sync can't deserialize.
                using var compressed = new MemoryStream(jsonBytes.Length / 6 + 16);
                // The gzip stream must be disposed before ToArray so its final block and footer
                // are flushed into the buffer; leaveOpen keeps the buffer readable afterwards.
                await using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
                    await gzip.WriteAsync(jsonBytes, ct).ConfigureAwait(false);
                var compressedBytes = compressed.ToArray();

                using var content = new ByteArrayContent(compressedBytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                content.Headers.ContentEncoding.Add("gzip");

                var sw = Stopwatch.StartNew();
                using var response = await _http.PostAsync("/api/store/sync", content, ct).ConfigureAwait(false);
                sw.Stop();
                // The ratio guards division by zero; 12,000 raw bytes to 2,000 gzip bytes logs
                // 6.0×.
                _logger?.LogDebug("Upload: raw={Raw}B → gzip={Compressed}B ({Ratio:F1}×) in {Ms}ms", jsonBytes.Length, compressedBytes.Length, compressedBytes.Length == 0 ? 0 : (double)jsonBytes.Length / compressedBytes.Length, sw.ElapsedMilliseconds);
                result.DurationMs = sw.ElapsedMilliseconds;
                result.StatusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    // Success is set before parsing the ack, so an unreadable ack still counts as
                    // delivered and only id adoption is lost.
                    result.Success = true;
                    // Parse the ack to adopt the server's permanent ids and drop counts.
                    try
                    {
                        var parsed = await response.Content.ReadFromJsonAsync<ApiResponse<SyncResult>>(JsonOptions.CaseInsensitive, ct).ConfigureAwait(false);
                        result.ResourceIds = parsed?.Data?.ResourceIds ?? new List<IdAssignmentDto>();
                        result.StoreInstanceId = parsed?.Data?.StoreInstanceId;
                        result.AttributesDropped = parsed?.Data?.AttributesDropped ?? 0;
                        result.MetricsDropped = parsed?.Data?.MetricsDropped ?? 0;
                        result.DroppedSamples = parsed?.Data?.DroppedSamples ?? new List<string>();
                    }
                    catch (Exception ex) { _logger?.LogDebug(ex, "Couldn't parse sync response body (non-fatal); id adoption skipped this round."); }
                    return result;   // done
                }

                // Read the body of an error response so it tells WHY; capped so it can't bloat logs.
                var body = string.Empty;
                // Body read failures are swallowed so a broken error body can't turn a retryable
                // status into an exception path.
                try { body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); if (body.Length > 500) body = body[..500] + "…"; } catch { }
                var serverHdr = response.Headers.TryGetValues("Server", out var sv) ? string.Join(",", sv) : "?";
                var detail = $"HTTP {result.StatusCode} (server={serverHdr}, sent={compressedBytes.Length}B gzip): {body}";

                // A client 4xx (other than 429) is deterministic: retrying the same request only repeats the rejection.
                if (result.StatusCode is >= 400 and < 500 && result.StatusCode != 429)
                {
                    result.ErrorMessage = detail;
                    _logger?.LogWarning("Upload rejected (non-retryable): {Detail}", detail);
                    return result;   // no retry
                }

                // Honor Retry-After (capped at 30 s).
                var ra = response.Headers.RetryAfter;
                // Retry-After may be a delta or an absolute date; a date is turned into a delay
                // from now, and a past date yields a non-positive delay that is ignored.
                var raDelay = ra?.Delta ?? (ra?.Date is { } d ? d - DateTimeOffset.UtcNow : (TimeSpan?)null);
                if (raDelay is { TotalMilliseconds: > 0 })
                    retryAfterMs = (int)Math.Min(raDelay.Value.TotalMilliseconds, 30_000);
                result.ErrorMessage = detail;
                _logger?.LogDebug("Upload non-success (will retry): {Detail}", detail);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException ex)
            {
                result.ErrorMessage = "Request timed out";
                _logger?.LogDebug(ex, "Timeout, attempt {A}/{Max}", attempt, _retryAttempts);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                _logger?.LogDebug(ex, "Failed, attempt {A}/{Max}", attempt, _retryAttempts);
            }

            // Linear backoff with jitter (when the server sent Retry-After, obey it instead).
            if (attempt < _retryAttempts)
            {
                // Without a hint, attempt 1 waits 1,000 to 1,499 ms and attempt 2 waits 2,000 to
                // 2,499 ms. The jitter spreads retries from many agents.
                var delay = retryAfterMs ?? 1000 * attempt + Random.Shared.Next(500);
                // The caller's token also cancels the wait, throwing instead of returning a
                // result.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }

        return result;
    }
}

/// <summary>
/// Result of a cloud upload operation.
/// </summary>
public sealed class UploadResult
{
    /// <summary>Whether the upload succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>HTTP status code.</summary>
    public int StatusCode { get; set; }

    /// <summary>Bytes sent (before compression).</summary>
    public long BytesSent { get; set; }

    /// <summary>Time taken in milliseconds.</summary>
    public long DurationMs { get; set; }

    /// <summary>Error message if failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Per-resource permanent ids from the ack. Empty when nothing was returned.</summary>
    public List<IdAssignmentDto> ResourceIds { get; set; } = new();

    /// <summary>The cloud's store-identity token from the ack (null when the host doesn't report one).</summary>
    public string? StoreInstanceId { get; set; }

    /// <summary>Count of this payload's attribute rows dropped by the host; 0 on a clean payload.</summary>
    public int AttributesDropped { get; set; }

    /// <summary>Count of this payload's metric sample rows dropped by the host; 0 on a clean payload.</summary>
    public int MetricsDropped { get; set; }

    /// <summary>Diagnostic "why" strings for dropped rows, as reported by the host.</summary>
    public List<string> DroppedSamples { get; set; } = new();
}

/// <summary>
/// Pure policy deciding whether a leg's dirty rows may be marked uploaded after a sync pass.
/// </summary>
public static class SyncLatchPolicy
{
    /// <summary>Stable diagnostics label for the attributes leg.</summary>
    public const string Attributes = "attributes";

    /// <summary>Stable diagnostics label for the metric-samples leg.</summary>
    public const string Metrics = "metrics";

    /// <summary>
    /// Decide whether a leg's Dirty flags should be cleared this pass: the attributes leg only when
    /// the host dropped none of its rows; every other kind always.
    /// </summary>
    public static bool ShouldMarkUploaded(string entityKind, UploadResult result)
        => entityKind == Attributes ? result.AttributesDropped <= 0
                                    : true;   // metrics + any other kind
}

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Loads reference data (ConnectorScripts, ResourceDefaults) from the Control API and
/// holds them in memory, refreshing on a timer. When no API base URL is configured, the client is
/// inert (it returns empty data) so the Collector runs without the API.
/// </summary>
public class ApiRefDataClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly int _refreshIntervalMinutes;
    private readonly string? _snapshotPath;   // optional file the last-known catalogue is persisted to
    private readonly IAfLogger<ApiRefDataClient> _logger;

    private List<ConnectorScript> _scripts = [];
    private List<ResourceDefaultDto> _resourceDefaults = [];
    private DateTime _lastRefresh = DateTime.MinValue;
    private string? _lastSavedSnapshotHash;

    /// <summary>The last successfully loaded catalogue, persisted so a restart can run on it
    /// while the API (and therefore the database) is unavailable.</summary>
    private sealed record CatalogueSnapshot(
        DateTime SavedUtc,
        List<ConnectorScript> Scripts,
        List<ResourceDefaultDto> ResourceDefaults);

    /// <summary>Rows of the API's two reference list endpoints; <c>DefaultRefreshIntervalSeconds</c>
    /// is the per-type ceiling applied to a script mapping's own <c>RefreshIntervalSeconds</c>.</summary>
    private sealed record AttributeTypeTtlDto(int AttributeTypeId, int DefaultRefreshIntervalSeconds);
    private sealed record MetricTypeTtlDto(int MetricTypeId, int DefaultRefreshIntervalSeconds);

    /// <summary>A deliberately-empty TTL map returned when the reference endpoints are
    /// unreachable — enrichment no-ops cleanly.</summary>
    private static readonly IReadOnlyDictionary<int, int> EmptyTtls =
        new Dictionary<int, int>();
    
    public ApiRefDataClient(string baseUrl, string apiKey, int timeoutSeconds, int refreshIntervalMinutes,
                            IAfLogger<ApiRefDataClient> logger, string? snapshotPath = null)
    {
        _baseUrl = baseUrl;
        _refreshIntervalMinutes = refreshIntervalMinutes;
        _snapshotPath = snapshotPath;
        _logger = logger;
        // Every instance flow hits the Control API through here — CollectorHttp sizes the pool
        // for real concurrency rather than HttpClient's 2-conn/server default.
        _http = !string.IsNullOrEmpty(baseUrl)
            ? CollectorHttp.Create(baseUrl, TimeSpan.FromSeconds(timeoutSeconds))
            : new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };

        if (!string.IsNullOrEmpty(apiKey))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>True when there's a source to read from — the Control API base URL.
    /// Without it, the client is inert.</summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_baseUrl);

    public IReadOnlyList<ConnectorScript> Scripts => _scripts;
    public IReadOnlyList<ResourceDefaultDto> ResourceDefaults => _resourceDefaults;

    public async Task<bool> RefreshIfNeededAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return false;
        var elapsed = DateTime.UtcNow - _lastRefresh;
        // Scripts count as current only while inside the interval and non-empty, so an empty
        // catalogue is refetched on every call regardless of the timer.
        if (elapsed < TimeSpan.FromMinutes(_refreshIntervalMinutes) && _scripts.Count > 0)
        {
            // Scripts are current; still make sure the resource defaults were loaded.
            if (_resourceDefaults.Count == 0) await FetchResourceDefaultsAsync(ct);
            return true;
        }
        return await FetchScriptsAsync(ct);
    }

    public async Task<bool> FetchScriptsAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return false;
        List<ConnectorScript> loaded;
        try
        {
            _logger.LogInformation("Fetching ConnectorScripts from the API...");
            var response = await _http.GetAsync("/api/reference/connector-scripts", ct);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(ct);
            using var d = JsonDocument.Parse(body);
            if (!d.RootElement.TryGetProperty("data", out var scriptsEl))
            {
                // Re-stamping the refresh time keeps the cached set from being treated as stale
                // and refetched on every call after a malformed response.
                if (_scripts.Count > 0) _lastRefresh = DateTime.UtcNow; // keep what we have
                else TryLoadSnapshot(); // nothing cached and a bad response — still better off than nothing
                _logger.LogWarning("ConnectorScripts response had no 'data' element; keeping {Count} cached script(s).", _scripts.Count);
                return false;
            }

            loaded = scriptsEl.Deserialize<List<ConnectorScript>>(JsonOptions.CaseInsensitive) ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch ConnectorScripts from the API");
            TryLoadSnapshot(); // fall back to the last-known catalogue rather than losing it
            return false;
        }

        // Resource defaults are fetched only after the scripts parsed, so a failed script fetch
        // never touches the defaults and the snapshot written below pairs both lists from one
        // refresh.
        await FetchResourceDefaultsAsync(ct);

        // The attribute-type and metric-type TTL endpoints are independent, so both are
        // read concurrently. A missing map only means that enrichment is skipped for this run.
        var attrTtlsTask = FetchIdToIntMapAsync<AttributeTypeTtlDto>(
            "/api/reference/attribute-types", a => a.AttributeTypeId,
            a => a.DefaultRefreshIntervalSeconds, "attribute type refresh interval(s)", ct);
        var metricTtlsTask = FetchIdToIntMapAsync<MetricTypeTtlDto>(
            "/api/reference/metric-types", m => m.MetricTypeId,
            m => m.DefaultRefreshIntervalSeconds, "metric type refresh interval(s)", ct);
        // Each map task catches its own failures and yields the empty map, so awaiting both cannot
        // throw and Result below never blocks.
        await Task.WhenAll(attrTtlsTask, metricTtlsTask);

        // Order matters: attribute TTLs overwrite RefreshIntervalSeconds outright, and the metric
        // ceiling then only lowers it. With an attribute TTL of 600 and a metric ceiling of 300,
        // the mapping ends at 300; the reverse order would let 600 win.
        EnrichScriptsWithTtls(loaded, attrTtlsTask.Result);
        EnrichScriptsWithMetricTtls(loaded, metricTtlsTask.Result);

        // The new list is enriched before it replaces the cached one, so readers of Scripts never
        // see a half-enriched catalogue.
        _scripts = loaded;
        _lastRefresh = DateTime.UtcNow;
        _logger.LogInformation("Loaded {Count} ConnectorScript(s) from the API", _scripts.Count);
        SaveSnapshot();
        return true;
    }

    /// <summary>Persists the current catalogue to <see cref="_snapshotPath"/>, atomically. Called after every
    /// successful refresh so the snapshot is always at least as fresh as the last API read.
    /// Suppressed while the API keeps returning the byte-identical catalogue — most cycles once
    /// the set stops changing — so this isn't a needless SSD rewrite every few minutes.</summary>
    private void SaveSnapshot()
    {
        // An empty catalogue is never written, so a transient empty response cannot overwrite a
        // good snapshot.
        if (string.IsNullOrEmpty(_snapshotPath) || _scripts.Count == 0) return;
        try
        {
            // Hashed with a fixed timestamp so only a change in content counts as a change.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new CatalogueSnapshot(default, _scripts, _resourceDefaults), JsonOptions.WebExport))));
            // The hash is stored only after a successful write, so a failed write is retried on
            // the next refresh.
            if (hash == _lastSavedSnapshotHash) return;   // nothing changed since we last wrote it — skip
            var snapshot = new CatalogueSnapshot(DateTime.UtcNow, _scripts, _resourceDefaults);
            var json = JsonSerializer.Serialize(snapshot, JsonOptions.WebExport);
            AtomicFile.WriteAllText(_snapshotPath, json);
            _lastSavedSnapshotHash = hash;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save the script-catalogue snapshot to {Path}", _snapshotPath);
        }
    }

    /// <summary>Loads the persisted catalogue into memory — only when nothing is loaded yet, so a
    /// fresh successful fetch always wins over a stale file.</summary>
    private void TryLoadSnapshot()
    {
        // The guard on a non-empty in-memory list means a snapshot only ever fills an empty
        // catalogue and never replaces live data.
        if (_scripts.Count > 0 || string.IsNullOrEmpty(_snapshotPath) || !File.Exists(_snapshotPath)) return;
        try
        {
            var snapshot = JsonSerializer.Deserialize<CatalogueSnapshot>(File.ReadAllText(_snapshotPath), JsonOptions.CaseInsensitive);
            // A snapshot with no scripts is ignored, leaving the client empty rather than loading
            // defaults alone.
            if (snapshot?.Scripts is not { Count: > 0 } scripts) return;
            _scripts = scripts;
            // Resource defaults from the file are taken only if none were fetched, since fetched
            // defaults are fresher.
            if (_resourceDefaults.Count == 0 && snapshot.ResourceDefaults is { Count: > 0 })
                _resourceDefaults = snapshot.ResourceDefaults;
            _logger.LogWarning(
                "API unavailable — loaded {Count} connector script(s) from the local snapshot saved {SavedUtc:u}. " +
                "Collection continues on the last-known catalogue until the API is reachable again.",
                _scripts.Count, snapshot.SavedUtc);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the script-catalogue snapshot from {Path}", _snapshotPath);
        }
    }

    private async Task FetchResourceDefaultsAsync(CancellationToken ct)
    {
        var loaded = await FetchListAsync<ResourceDefaultDto>("/api/reference/resource-defaults", ct);
        // On failure, null keeps the previous defaults; an empty list from a response without data
        // replaces them.
        _resourceDefaults = loaded ?? _resourceDefaults;
        _logger.LogInformation("Loaded {Count} ResourceDefault(s) from the API", _resourceDefaults.Count);
    }

    /// <summary>Fetches a Control-API list endpoint and maps it to an id→value dictionary
    /// (e.g. AttributeTypeId→DefaultRefreshIntervalSeconds TTL ceilings). Returns the shared empty
    /// map on any failure, so enrichment simply no-ops for that run.</summary>
    private async Task<IReadOnlyDictionary<int, int>> FetchIdToIntMapAsync<T>(
        string path, Func<T, int> id, Func<T, int> value, string label, CancellationToken ct)
    {
        var rows = await FetchListAsync<T>(path, ct);
        // An empty or failed response yields the shared empty map, which both enrich methods treat
        // as nothing to apply.
        if (rows is null || rows.Count == 0) return EmptyTtls;

        var map = new Dictionary<int, int>(rows.Count);
        foreach (var row in rows)
        {
            var key = id(row);
            // Ids of zero or below are dropped; with duplicate ids the last row wins.
            if (key > 0) map[key] = value(row);
        }
        _logger.LogInformation("Loaded {Count} {Label} from the API", map.Count, label);
        return map;
    }

    /// <summary>For each script's attribute mappings with an AttributeTypeId, sets the mapping's
    /// RefreshIntervalSeconds to that type's DefaultRefreshIntervalSeconds. A mapping with no
    /// AttributeTypeId, or one not in the map, is left untouched.</summary>
    private static void EnrichScriptsWithTtls(List<ConnectorScript> scripts, IReadOnlyDictionary<int, int> ttls)
    {
        if (ttls.Count == 0) return;
        foreach (var script in scripts)
        {
            foreach (var attr in script.ResultMapping?.Attributes ?? [])
            {
                // The "is not > 0" pattern skips null as well as zero and negative ids.
                if (attr.AttributeTypeId is not > 0) continue;
                // Unlike the metric pass, a zero or negative attribute TTL is copied as is and
                // replaces any existing value.
                if (ttls.TryGetValue(attr.AttributeTypeId.Value, out var ttl))
                    attr.RefreshIntervalSeconds = ttl;
            }
        }
    }

    /// <summary>Metric-side counterpart to <see cref="EnrichScriptsWithTtls"/>. For each
    /// mapping with a MetricTypeId whose ceiling is positive, applies that ceiling — keeping an
    /// already-set, tighter (smaller) RefreshIntervalSeconds, so a metric ceiling never relaxes
    /// an existing one.</summary>
    internal static void EnrichScriptsWithMetricTtls(List<ConnectorScript> scripts, IReadOnlyDictionary<int, int> ttls)
    {
        if (ttls.Count == 0) return;
        foreach (var script in scripts)
        {
            foreach (var attr in script.ResultMapping?.Attributes ?? [])
            {
                if (attr.MetricTypeId is not > 0) continue;
                if (ttls.TryGetValue(attr.MetricTypeId.Value, out var ceiling) && ceiling > 0)
                {
                    // A current value of null or zero or below counts as unset and takes the
                    // ceiling. With 120 and a ceiling of 300 it keeps 120; with 900 it becomes
                    // 300.
                    attr.RefreshIntervalSeconds = attr.RefreshIntervalSeconds is > 0
                        ? Math.Min(attr.RefreshIntervalSeconds.Value, ceiling)
                        : ceiling;
                }
            }
        }
    }
    
    /// <summary>Fetches a Control-API endpoint that returns { "data": [ ... ] } for a list view and
    /// deserialises the data array as T. Returns null on any failure.</summary>
    private async Task<List<T>?> FetchListAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            var response = await _http.GetAsync(path, ct);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("data", out var dataEl))
                return dataEl.Deserialize<List<T>>(JsonOptions.CaseInsensitive) ?? [];
            // A body without data counts as an empty list, not a failure, so callers cannot tell
            // it apart from a genuinely empty list.
            return [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch {Path} from the API", path);
            return null;
        }
    }
    public void Dispose() => _http.Dispose();
}

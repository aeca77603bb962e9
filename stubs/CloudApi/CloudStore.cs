// Part of the cloud API stand-in: the in-memory store. It holds what the seed file gives
// (API keys, reference lists, the collector release) and what collectors post to it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudApi;

public sealed class CloudStore
{
    private readonly JsonObject _seed;
    private readonly string _seedDirectory;
    private readonly Dictionary<string, TenantData> _tenants = new(StringComparer.OrdinalIgnoreCase);

    public CloudStore(JsonObject seed, string seedDirectory)
    {
        _seed = seed;
        _seedDirectory = seedDirectory;
    }

    /// <summary>Taken when reading or changing anything below.</summary>
    public object Gate { get; } = new();

    public string StoreInstanceId { get; } = Guid.NewGuid().ToString();

    /// <summary>Registrations and heartbeats by agent instance id.</summary>
    public Dictionary<string, CollectorRecord> Collectors { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? TenantForKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (var entry in _seed["apiKeys"]?.AsArray() ?? [])
        {
            if ((string?)entry?["key"] == key) return (string?)entry["tenantGuid"];
        }
        return null;
    }

    /// <summary>A seeded reference list (connector-scripts, resource-defaults, ...), or null.</summary>
    public JsonArray? Reference(string name) => _seed["reference"]?[name]?.AsArray();

    /// <summary>A field of the row of a seeded reference list whose <paramref name="key"/> reads <paramref name="value"/>, or null.</summary>
    public JsonNode? Reference(string name, string key, object? value, string field)
        => Reference(name)?.FirstOrDefault(n => n?[key]?.ToString() == value?.ToString())?[field];

    /// <summary>A product's seeded releases: version, date and the three addresses.</summary>
    public IEnumerable<JsonObject> Releases(string product)
        => _seed["releases"]?[product]?.AsArray().OfType<JsonObject>() ?? [];

    /// <summary>The seeded SQL Server build list: one entry per version, its updates newest first.</summary>
    public JsonNode SqlServerBuilds => _seed["sqlServerBuilds"] ?? new JsonArray();

    public bool IsRemoved(string agentInstanceId)
        => _seed["removedCollectors"]?.AsArray().Any(n => (string?)n == agentInstanceId) == true;

    /// <summary>The log level an operator set for collectors, or null.</summary>
    public string? CollectorLogLevel => (string?)_seed["collectorLogLevel"];

    /// <summary>The collector release on offer: its version and file, when the file exists.</summary>
    public (Version Version, string File)? CollectorRelease
    {
        get
        {
            var release = _seed["collectorRelease"];
            if (release is null || !Version.TryParse((string?)release["version"], out var version)) return null;
            var file = Path.Combine(_seedDirectory, (string?)release["file"] ?? "");
            return File.Exists(file) ? (version, file) : null;
        }
    }

    public static string Sha256Of(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public TenantData Tenant(string tenantGuid)
    {
        if (!_tenants.TryGetValue(tenantGuid, out var data))
            _tenants[tenantGuid] = data = new TenantData();
        return data;
    }
}

public sealed class CollectorRecord
{
    public required string TenantGuid { get; init; }
    public JsonObject? Registration { get; set; }
    public JsonObject? LastHeartbeat { get; set; }
    public int HeartbeatCount { get; set; }
    /// <summary>The first public key a heartbeat carried; a later, different one is refused.</summary>
    public string? PinnedPublicKey { get; set; }
}

/// <summary>What one tenant's collectors uploaded. Resources are keyed by external id and
/// attributes by resource and key (the latest value wins); the rest is kept in order.</summary>
public sealed class TenantData
{
    public Dictionary<string, JsonObject> Resources { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<(string Resource, string Key), JsonObject> Attributes { get; } = new();
    public List<JsonObject> Metrics { get; } = [];
    public List<JsonObject> Events { get; } = [];
    public List<JsonObject> Logs { get; } = [];
    public List<JsonObject> Scopes { get; } = [];
    public int NextResourceId { get; set; } = 1;
}

using System.Text.Json;
using prineVio.Collector.Core;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Models;

namespace prineVio.Collector;

/// <summary>
/// What the collector's code does not keep itself, read from one plain JSON file beside the
/// program (collector.json; the environment variable PRINEVIO_COLLECTOR_SETTINGS names another):
/// the cloud API's address and key, the tenant, the database targets and where data is kept.
/// </summary>
public sealed class CollectorSettings
{
    public const string PathVariable = "PRINEVIO_COLLECTOR_SETTINGS";

    public string ApiBaseUrl { get; set; } = "";
    public string? ApiKey { get; set; }
    public string? TenantGuid { get; set; }
    /// <summary>Set to fix the collector's identity; else one is made on first start and kept
    /// in the settings store.</summary>
    public string? AgentInstanceId { get; set; }
    /// <summary>The cache, logs, catalogue snapshot and update state; default "data" beside the program.</summary>
    public string? DataDirectory { get; set; }
    public string LogLevel { get; set; } = "Information";
    public List<DatabaseTarget> Targets { get; set; } = [];

    public static string FilePath
        => Environment.GetEnvironmentVariable(PathVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "collector.json");

    public static CollectorSettings Load()
    {
        var path = FilePath;
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<CollectorSettings>(File.ReadAllText(path), JsonOptions.Web) ?? new()
            : new CollectorSettings();
        settings.DataDirectory = Path.GetFullPath(settings.DataDirectory ?? "data",
            Path.GetDirectoryName(Path.GetFullPath(path))!);
        Directory.CreateDirectory(settings.DataDirectory);
        return settings;
    }

    public string CacheDbPath => Path.Combine(DataDirectory!, "collector.db");

    /// <summary>
    /// The cloud the collector delivers to: the first entry of the central target list that
    /// setup stored, else the address and key of this file.
    /// </summary>
    public CentralTarget ResolveCentralTarget(CollectorSettingsStore store)
    {
        var stored = store.Get(CollectorSettingKeys.CentralTargets);
        var first = stored is null ? null : JsonSerializer.Deserialize<List<CentralTarget>>(stored, JsonOptions.Web)?.FirstOrDefault();
        return first ?? new CentralTarget(ApiBaseUrl, ApiKey ?? "", TenantGuid);
    }

    /// <summary>The collector's identity: the file's, else the one kept in the store (made on first use).</summary>
    public string ResolveAgentInstanceId(CollectorSettingsStore store)
    {
        if (!string.IsNullOrWhiteSpace(AgentInstanceId)) return AgentInstanceId;
        var kept = store.Get(CollectorSettingKeys.AgentInstanceId);
        if (kept is not null) return kept;
        var made = Guid.NewGuid().ToString();
        store.Set(CollectorSettingKeys.AgentInstanceId, made);
        return made;
    }
}

/// <summary>One entry of the central delivery target list (<see cref="CollectorSettingKeys.CentralTargets"/>).</summary>
public sealed record CentralTarget(string ApiBaseUrl, string ApiKey, string? TenantGuid);

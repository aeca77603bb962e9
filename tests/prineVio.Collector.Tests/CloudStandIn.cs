using System.Text.Json.Nodes;
using CloudApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace prineVio.Collector.Tests;

/// <summary>Starts stubs/CloudApi in the test process on a free loopback port.</summary>
public sealed class CloudStandIn : IAsyncDisposable
{
    public const string Key = "dev-collector-key";
    public const string Tenant = "7d1c3f0e-2b4a-4c47-9a55-1f6f3b1e0a01";

    private readonly WebApplication _app;

    private CloudStandIn(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        Store = app.Services.GetRequiredService<CloudStore>();
    }

    public string Url { get; }
    public CloudStore Store { get; }

    /// <summary>With no seed, the stand-in's own seed.json; <paramref name="extra"/> adds to its top level.
    /// With no <paramref name="url"/>, a free loopback port.</summary>
    public static async Task<CloudStandIn> StartAsync(Action<JsonObject>? extra = null, string? seedDirectory = null,
        string url = "http://127.0.0.1:0")
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
        extra?.Invoke(seed);
        var dir = seedDirectory ?? Directory.CreateTempSubdirectory("collector-cloud-").FullName;
        var seedPath = Path.Combine(dir, "seed.json");
        File.WriteAllText(seedPath, seed.ToJsonString());
        var app = CloudApiHost.Create(["--urls", url, "--seed", seedPath]);
        await app.StartAsync();
        return new CloudStandIn(app, app.Urls.First());
    }

    public T Read<T>(Func<CloudStore, T> read)
    {
        lock (Store.Gate) return read(Store);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

using Alvavan.Shared.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using prineVio.Contracts;
using prineVio.Core.Extensions;
using prineVio.Data.Api;
using prineVio.Data.Extensions;

namespace prineVio.Data.Tests;

/// <summary>
/// The cloud API stand-in on a free loopback port, seeded with its own estate, and the services
/// built the way a host builds them (009's and 010's registration methods), signed in to the
/// seeded tenant.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public static readonly Guid Tenant = Guid.Parse("7d1c3f0e-2b4a-4c47-9a55-1f6f3b1e0a01");
    private readonly WebApplication _api;

    private StandIn(WebApplication api, ServiceProvider services)
    {
        _api = api;
        Services = services;
    }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A seeded resource's guid, by its number in estate.json.</summary>
    public static Guid Resource(int n) => Guid.Parse($"a0000000-0000-4000-8000-{n:D12}");

    public static Guid Event(int n) => Guid.Parse($"e0000000-0000-4000-8000-{n:D12}");

    public static async Task<StandIn> StartAsync(Action<IServiceCollection>? host = null)
    {
        var api = CloudApi.CloudApiHost.Create(["--urls", "http://127.0.0.1:0"]);
        await api.StartAsync();
        var url = api.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(typeof(IAfLogger<>), typeof(AfLogger<>));
        services.AddprineVioCoreServices();
        services.AddprineVioApi(new ApiConfiguration { Enabled = true, BaseUrl = url, TimeoutSeconds = 30 });
        services.AddSourceData();
        host?.Invoke(services);
        var provider = services.BuildServiceProvider();
        provider.GetRequiredService<TenantContext>().TenantGuid = Tenant;
        return new StandIn(api, provider);
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _api.StopAsync();
        await _api.DisposeAsync();
    }
}

// Example host for prineVio.Data: builds the services with 009's and 010's own registration
// methods, pointed at the cloud API (default: the stand-in at http://127.0.0.1:5080; start it
// with `dotnet run --project stubs/CloudApi`), then browses the estate and prints what comes back.
// Settings: --api <base url>, --tenant <tenant guid> (the signed-in operator's tenant).
using Alvavan.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using prineVio.Contracts;
using prineVio.Core.Extensions;
using prineVio.Core.Interfaces;
using prineVio.Data.Api;
using prineVio.Data.Extensions;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSingleton(typeof(IAfLogger<>), typeof(AfLogger<>));
builder.Services.AddprineVioCoreServices();
builder.Services.AddprineVioApi(new ApiConfiguration
{
    Enabled = true,
    BaseUrl = builder.Configuration["api"] ?? "http://127.0.0.1:5080",
    TimeoutSeconds = 30,
});
builder.Services.AddSourceData();
using var host = builder.Build();

// The host knows which tenant the operator signed in to.
host.Services.GetRequiredService<TenantContext>().TenantGuid =
    Guid.Parse(builder.Configuration["tenant"] ?? "7d1c3f0e-2b4a-4c47-9a55-1f6f3b1e0a01");

var estate = host.Services.GetRequiredService<IEstateService>();
long total, unallocated;
try
{
    (total, unallocated) = await estate.GetResourceCountsAsync(null);
}
catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized)
{
    Console.Error.WriteLine($"The API refused the tenant {host.Services.GetRequiredService<TenantContext>().TenantGuid}: {(int)e.StatusCode} {e.StatusCode}");
    return 1;
}
Console.WriteLine($"Estate: {total} active resources, {unallocated} without a parent");

var roots = await estate.GetRootResourcesAsync("example") ?? [];
foreach (var root in roots)
    await PrintAsync(root, 0);

async Task PrintAsync(prineVio.Core.Models.Resource resource, int depth)
{
    Console.WriteLine($"{new string(' ', depth * 2)}- {resource.Name} ({resource.TypeDisplayName})");
    foreach (var attribute in await estate.GetResourceAttributesAsync(resource.ResourceGuid!.Value) ?? [])
        Console.WriteLine($"{new string(' ', depth * 2 + 4)}{attribute.AttributeTypeName}: {attribute.DisplayValue}");
    foreach (var child in await estate.GetChildrenAsync(resource.ResourceGuid!.Value) ?? [])
        await PrintAsync(child, depth + 1);
}

Console.WriteLine();
Console.WriteLine("Open findings:");
foreach (var finding in await estate.GetRecentOpenEventsAsync() ?? [])
    Console.WriteLine($"  [{finding.Severity}] {finding.ResourceName}: {finding.Title}");

Console.WriteLine();
Console.WriteLine("Busiest SQL Servers by CPU %:");
foreach (var row in await estate.GetMetricLeadersAsync(1, 1, 5, ascending: false) ?? [])
    Console.WriteLine($"  {row.Resource.Name}: {string.Join(", ", row.Signals.Select(s => s.Value))}");

var alerts = await host.Services.GetRequiredService<IAlertsService>().GetAlertsAsync();
Console.WriteLine();
Console.WriteLine($"Alerts: {alerts?.Count(a => a.IsActive)} firing of {alerts?.Count}");
return 0;

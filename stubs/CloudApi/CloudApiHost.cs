// Stand-in for the product's cloud REST API, for runs and tests on this machine only.
// It listens on 127.0.0.1, keeps everything in memory (CloudStore) and starts from one seed file.
// Each area of routes is one file in Routes/; add an area there and map it below.
using System.Text.Json.Nodes;

namespace CloudApi;

public static class CloudApiHost
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>Settings: <c>--urls</c> (default <see cref="DefaultUrl"/>), <c>--seed</c>
    /// (default seed.json beside the program) and <c>--estate</c> (default estate.json beside it).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        builder.Services.AddSingleton(new CloudStore(seed, Path.GetDirectoryName(Path.GetFullPath(seedPath))!));
        builder.Services.AddSingleton(new EstateStore(builder.Configuration["estate"] ?? Path.Combine(AppContext.BaseDirectory, "estate.json")));

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddRequestDecompression();

        var app = builder.Build();
        app.UseRequestDecompression();
        var api = app.MapGroup("/api").AddEndpointFilter(ApiKeyFilter.Check);
        CollectorRoutes.Map(api, app);
        ReferenceRoutes.Map(api);
        StoreRoutes.Map(api);
        ReleaseRoutes.Map(app);
        EstateApi.Map(app);
        return app;
    }
}

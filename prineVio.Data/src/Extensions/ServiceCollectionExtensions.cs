using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using prineVio.Configuration.Models;
using prineVio.Contracts;
using prineVio.Data.Api;
using prineVio.Data.Auth;
using prineVio.Data.Search;

namespace prineVio.Data.Extensions;

/// <summary>
/// Extension methods for <see cref="IServiceCollection"/> to register prineVio HTTP client services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers prineVio API services: <see cref="ApiConfiguration"/> options, <see cref="TenantContext"/>,
    /// <see cref="ManagedIdentityTokenProvider"/>, <see cref="TenantHeaderHandler"/>, <see cref="RateLimitNotificationHandler"/>,
    /// <see cref="ApiHealthGate"/>, <see cref="ApiHealthPrecheckHandler"/>, and <see cref="ApiQueryClient"/> with a typed HTTP client.
    /// Per-service clients: <see cref="ApiMapper"/> (mapping), <see cref="EventSummaryCountsCache"/> (event
    /// summary counts consumed by the events header chips and counts endpoint).
    /// </summary>
    /// <param name="services">The service collection to register services into.</param>
    /// <param name="config">The API configuration to register.</param>
    /// <returns>The updated service collection with prineVio API services registered.</returns>
    public static IServiceCollection AddprineVioApi(this IServiceCollection services, ApiConfiguration config)
    {
        // Register configuration options
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(config));

        // Register tenant context for scoping API calls
        services.AddSingleton<TenantContext>();

        // Register managed identity token provider (client credentials token acquisition)
        services.AddSingleton<ManagedIdentityTokenProvider>();

        // Register tenant header handler to inject/validate tenant scope headers
        // Transient because DI auto-resolves its IOptions/TenantContext/tokenProvider dependencies
        services.AddTransient<TenantHeaderHandler>();

        // Register session-token provider.
        // TryAdd so apps that register a real provider before this call win the resolution.
        services.TryAddSingleton<ISessionTokenProvider, NoOpSessionTokenProvider>();
        // Transient so each typed client's handler pipeline gets its own instance; the factory
        // caches and recycles these chains per client name.
        services.AddTransient<SessionCookieForwardingHandler>();

        // TryAdd so a handler registered earlier by the consuming app wins the resolution.
        services.TryAddTransient<RateLimitNotificationHandler>();

        // Register API health precheck
        services.AddSingleton<ApiHealthGate>();
        // The gate is a singleton so every pipeline that includes this transient handler shares
        // one reachability state.
        services.AddTransient<ApiHealthPrecheckHandler>();

        // Register dedicated health-probe client.
        services.AddHttpClient("prinevio-health", client =>
        {
            // The health-probe client has no message handlers, so the probe does not run through
            // the precheck it feeds, and it carries no tenant or session headers.
            client.BaseAddress = new Uri(config.BaseUrl);
            // A two-second overall and connect timeout keeps a reachability probe from blocking
            // for the full request timeout of the main clients.
            client.Timeout = TimeSpan.FromSeconds(2);
        })
        .UseConnectTimeout(TimeSpan.FromSeconds(2));

        // A zero or negative ConnectTimeoutSeconds falls back to 15 seconds, e.g. 0 gives 15s and
        // 5 gives 5s.
        TimeSpan connectTimeout = TimeSpan.FromSeconds(config.ConnectTimeoutSeconds > 0 ? config.ConnectTimeoutSeconds : 15);

        // Register API query client with typed HTTP client, base URL, Accept header, and tenant headers
        // AddHttpClient(IServiceCollection) auto-registers IHttpClientFactory, so no separate call needed
        services.AddHttpClient<ApiQueryClient>(client =>
        {
            // new Uri throws at client creation if BaseUrl is empty or relative; unlike the admin
            // client there is no fallback here.
            client.BaseAddress = new Uri(config.BaseUrl);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Unlike the admin client, TimeoutSeconds is not guarded here, so 0 or a negative
            // value passes straight to HttpClient.Timeout.
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        })
        .UseConnectTimeout(connectTimeout)
        .AddHttpMessageHandler<RateLimitNotificationHandler>()
        .AddHttpMessageHandler<ApiHealthPrecheckHandler>()
        .AddHttpMessageHandler<SessionCookieForwardingHandler>()
        .AddHttpMessageHandler<TenantHeaderHandler>();

        // Register account API client with typed HTTP client, base URL and Accept header
        services.AddHttpClient<AccountApiClient>(client =>
        {
            // AccountApiClient shares the same pipeline as ApiQueryClient, minus
            // TenantHeaderHandler, so its requests carry no tenant scope headers.
            client.BaseAddress = new Uri(config.BaseUrl);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
        })
        .UseConnectTimeout(connectTimeout)
        .AddHttpMessageHandler<RateLimitNotificationHandler>()
        .AddHttpMessageHandler<ApiHealthPrecheckHandler>()
        .AddHttpMessageHandler<SessionCookieForwardingHandler>();

        // Register reference data cache (must be before ApiMapper since ApiMapper depends on it)
        services.AddSingleton<ReferenceDataCache>();

        // Register API mapper, caches and data services
        services.AddSingleton<ApiMapper>();
        // Each cache is a singleton, so its contents are shared across every request and tenant
        // resolved from this container.
        services.AddSingleton<EstateRootsCache>();
        services.AddSingleton<ResourceIssueCountsCache>(); // Resource header chip counts
        services.AddSingleton<EventSummaryCountsCache>(); // Event severity counts for header chips and counts endpoint
        services.AddSingleton<EventGroupCountsCache>(); // Event header group chip counts
        services.AddSingleton<EventsSummaryCache>(); // Events summary
        services.AddSingleton<CheckWatermarkCache>(); // Backend check watermark
        services.AddSingleton<IndexSpaceCache>();
        services.AddSingleton<prineVio.Core.Interfaces.IEstateService, EstateService>();
        // Both sources are registered against ISearchSource; a consumer resolving
        // IEnumerable<ISearchSource> receives both, in this order.
        services.AddSingleton<ISearchSource, ResourceSearchSource>();
        services.AddSingleton<ISearchSource, WorkItemSearchSource>();
        services.AddSingleton<prineVio.Core.Interfaces.ICompareService, CompareService>();
        services.AddSingleton<prineVio.Core.Interfaces.IChecksService, ChecksService>();
        services.AddSingleton<prineVio.Core.Interfaces.IAlertsService, AlertsService>();
        services.AddSingleton<prineVio.Core.Interfaces.IDataTypeAuditService, DataTypeAuditService>();
        services.AddSingleton<prineVio.Core.Interfaces.IGuardService, GuardService>();
        services.AddSingleton<prineVio.Core.Interfaces.IAuditService, AuditService>();
        services.AddSingleton<prineVio.Core.Interfaces.ISlaService, SlaService>();
        services.AddSingleton<prineVio.Core.Interfaces.IAdviseService, AdviseService>();
        services.AddSingleton<prineVio.Core.Interfaces.IMetricsService, MetricsService>();
        services.AddSingleton<prineVio.Core.Interfaces.ILogsService, LogsService>();
        services.AddSingleton<prineVio.Core.Interfaces.IActivityService, ActivityService>();
        services.AddSingleton<prineVio.Core.Interfaces.ILocationsService, LocationsService>();
        services.AddSingleton<prineVio.Core.Interfaces.IWarningsService, WarningsService>();
        services.AddSingleton<prineVio.Core.Interfaces.IFormSubmissionService, FormSubmissionService>();
        services.AddSingleton<UserFormsCache>();
        services.AddSingleton<prineVio.Core.Interfaces.IFormCatalogService, FormCatalogService>();
        services.AddSingleton<prineVio.Core.Interfaces.IChangeRequestService, ChangeRequestService>();
        services.AddSingleton<prineVio.Core.Interfaces.IFilesService, FilesService>();
        services.AddSingleton<prineVio.Core.Interfaces.IDocumentsService, DocumentsService>();
        // The inbox behind prineVio.Core's NotificationService.
        services.AddScoped<prineVio.Core.Services.INotificationApi, NotificationApiAdapter>();

        return services;
    }

    /// <summary>
    /// Registers the Admin control-plane API client. A typed <see cref="AdminApiClient"/> HttpClient pointed at
    /// <see cref="AdminConfiguration.BaseUrl"/>, sharing the app's rate-limit, API-reachability and
    /// session-cookie handling.
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <param name="config">Admin config — its BaseUrl is the control-plane origin.</param>
    /// <returns>The updated service collection.</returns>
    public static IServiceCollection AddprineVioAdminApi(this IServiceCollection services, AdminConfiguration config)
    {
        // Fallback keeps the DI graph valid if BaseUrl is empty.
        bool hasBaseUrl = !string.IsNullOrWhiteSpace(config.BaseUrl);

        // TryAdd so a handler registered earlier by the consuming app wins the resolution.
        services.TryAddTransient<RateLimitNotificationHandler>();
        // SessionCookieForwardingHandler is not registered here, so this method relies on
        // AddprineVioApi having run first, or on the app registering that handler and an
        // ISessionTokenProvider itself.
        services.TryAddTransient<ApiHealthPrecheckHandler>();

        // No explicit connect timeout is passed for the admin client.
        services.AddHttpClient<AdminApiClient>(client =>
        {
            // With no BaseUrl, a local placeholder origin is used so the Uri constructor does not
            // throw during client creation.
            client.BaseAddress = new Uri(hasBaseUrl ? config.BaseUrl : "https://localhost:55095");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A zero or negative TimeoutSeconds falls back to 30 seconds.
            client.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds <= 0 ? 30 : config.TimeoutSeconds);
        })
        .UseConnectTimeout(null)
        .AddHttpMessageHandler<RateLimitNotificationHandler>()
        .AddHttpMessageHandler<ApiHealthPrecheckHandler>()
        .AddHttpMessageHandler<SessionCookieForwardingHandler>();

        return services;
    }

    /// <summary>
    /// Registers prineVio data services. Currently registers nothing.
    /// </summary>
    /// <param name="services">The service collection to register into.</param>
    /// <returns>The unchanged service collection.</returns>
    public static IServiceCollection AddprineVioData(this IServiceCollection services)
    {
        return services;
    }
}

/// <summary>
/// Extension methods for registering data provider services.
/// </summary>
public static class SourceServiceCollectionExtensions
{
    /// <summary>
    /// Registers Forge data provider and Toolkit service.
    /// </summary>
    public static IServiceCollection AddSourceData(this IServiceCollection services)
    {
        // Singletons, so one provider and one toolkit instance serve the whole application
        // lifetime.
        services.AddSingleton<Forge.IForgeDataProvider, Forge.ForgeDataProvider>();
        services.AddSingleton<Toolkit.IToolkitService, Toolkit.ToolkitService>();
        return services;
    }
}

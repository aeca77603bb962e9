/*
 * Registers the notification service once per scope and a single version service instance for the
 * container's whole lifetime.
 */
using Microsoft.Extensions.DependencyInjection;

namespace prineVio.Core.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddprineVioCoreServices(this IServiceCollection services)
    {
        services.AddScoped<Services.NotificationService>();

        services.AddSingleton<Interfaces.IVersionService, Services.VersionService>();

        return services;
    }
}

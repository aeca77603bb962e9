using Microsoft.Extensions.DependencyInjection;

namespace prineVio.Data.Api;

public static class HttpClientBuilderExtensions
{
    /// <summary>Gives the client's primary handler a connect timeout; null keeps the handler's default.</summary>
    public static IHttpClientBuilder UseConnectTimeout(this IHttpClientBuilder builder, TimeSpan? connectTimeout) =>
        builder.ConfigurePrimaryHttpMessageHandler(() => connectTimeout is { } timeout
            ? new SocketsHttpHandler { ConnectTimeout = timeout }
            : new SocketsHttpHandler());
}

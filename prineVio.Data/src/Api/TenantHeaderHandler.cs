using System.Net.Http.Headers;
using Microsoft.Extensions.Options;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>
/// Scopes each call to the configured API to the current tenant (the "TenantGuid" header) and,
/// when the token provider has one, carries its bearer token.
/// </summary>
public sealed class TenantHeaderHandler : DelegatingHandler
{
    private readonly IOptions<ApiConfiguration> _config;
    private readonly TenantContext _tenant;
    private readonly ManagedIdentityTokenProvider _tokens;

    public TenantHeaderHandler(IOptions<ApiConfiguration> config, TenantContext tenant, ManagedIdentityTokenProvider tokens)
    {
        _config = config;
        _tenant = tenant;
        _tokens = tokens;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Scope headers go to the configured API only, never to another host.
        if (!Uri.TryCreate(_config.Value.BaseUrl, UriKind.Absolute, out var api)
            || request.RequestUri is not { } target
            || Uri.Compare(api, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            return await base.SendAsync(request, cancellationToken);
        request.Headers.Remove("TenantGuid");
        if (_tenant.TenantGuid is { } tenant)
            request.Headers.Add("TenantGuid", tenant.ToString());
        if (request.Headers.Authorization is null && await _tokens.GetTokenAsync(cancellationToken) is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await base.SendAsync(request, cancellationToken);
    }
}

// Part of the cloud API stand-in: every /api call carries "Authorization: Bearer <key>".
namespace CloudApi;

public static class ApiKeyFilter
{
    /// <summary>An unknown key answers 401 (a call without a key may instead name, in its TenantGuid
    /// header, a tenant that holds an estate); a TenantGuid header naming another tenant than the
    /// key's answers 403. The key's tenant is left in HttpContext.Items["tenant"].</summary>
    public static async ValueTask<object?> Check(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var store = http.RequestServices.GetRequiredService<CloudStore>();
        var auth = http.Request.Headers.Authorization.ToString();
        var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
        var claimed = http.Request.Headers["TenantGuid"].ToString();
        // Without a key, a tenant that holds an estate stands for a signed-in session (see EstateApi).
        var tenant = key is null && http.RequestServices.GetRequiredService<EstateStore>().Knows(claimed) ? claimed : store.TenantForKey(key);
        if (tenant is null) return Results.Unauthorized();
        if (claimed.Length > 0 && !string.Equals(claimed, tenant, StringComparison.OrdinalIgnoreCase))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        http.Items["tenant"] = tenant;
        return await next(context);
    }

    public static string Tenant(this HttpContext http) => (string)http.Items["tenant"]!;
}

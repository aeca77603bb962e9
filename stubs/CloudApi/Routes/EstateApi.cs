// Part of the cloud API stand-in: what the web services' routes share. They answer for the
// tenant that the call names in its "TenantGuid" header (the stand-in for a signed-in session),
// or that its API key belongs to, in a {"data": ...} envelope; pages add "truncated" and "total".
namespace CloudApi;

public static class EstateApi
{
    /// <summary>The routes of the web services, each area in its own file.</summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        var api = app.MapGroup("/api").AddEndpointFilter(TenantScope);
        ResourceRoutes.Map(api);
        EventRoutes.Map(api);
        MetricRoutes.Map(api);
        AlertCheckRoutes.Map(api);
        GuardRoutes.Map(api);
        WorkspaceRoutes.Map(api);
    }

    /// <summary>401 without a tenant; 403 for a tenant the stand-in does not hold.</summary>
    private static async ValueTask<object?> TenantScope(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var estates = http.RequestServices.GetRequiredService<EstateStore>();
        var auth = http.Request.Headers.Authorization.ToString();
        var keyTenant = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? http.RequestServices.GetRequiredService<CloudStore>().TenantForKey(auth[7..].Trim())
            : null;
        var claimed = http.Request.Headers["TenantGuid"].ToString();
        var tenant = keyTenant ?? (claimed.Length > 0 ? claimed : null);
        if (tenant is null) return Results.Unauthorized();
        if (keyTenant is null && !estates.Knows(tenant)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        http.Items["estate"] = estates.For(tenant);
        await estates.Gate.WaitAsync();
        try
        {
            return await next(context);
        }
        finally
        {
            estates.Gate.Release();
        }
    }

    public static Estate Estate(this HttpContext http) => (Estate)http.Items["estate"]!;

    public static IResult Data(object? data) => Results.Json(new { data }, EstateStore.Json);

    /// <summary>One page of the rows, and whether more lie past it.</summary>
    public static IResult Page<T>(IEnumerable<T> rows, int? offset, int? limit)
    {
        var all = rows.ToList();
        var skip = Math.Max(0, offset ?? 0);
        var take = limit is > 0 ? limit.Value : all.Count;
        return Results.Json(new { data = all.Skip(skip).Take(take), truncated = all.Count > skip + take, total = all.Count }, EstateStore.Json);
    }

    /// <summary>Rows of a list, offset and limit applied.</summary>
    public static IResult List<T>(IEnumerable<T> rows, int? offset, int? limit) =>
        Data(rows.Skip(Math.Max(0, offset ?? 0)).Take(limit is > 0 ? limit.Value : int.MaxValue).ToList());

    public static bool Is(this string? value, string? other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}

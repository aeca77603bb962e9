namespace prineVio.Core.Utility;

/// <summary>
/// Canonical string <c>Scope</c> values for the cache — use these instead of ad-hoc
/// literals so cache keys stay consistent.
/// </summary>
public static class TenantCacheScopes
{
    /// <summary>Shared cache for one tenant.</summary>
    public static string? Shared(Guid? tenantGuid) =>
        tenantGuid is not { } t ? null : $"t:{t:N}";

    /// <summary>Shared cache overload for a tenant guid held as a string.</summary>
    public static string? Shared(string? tenantGuid) =>
        Guid.TryParse(tenantGuid, out var g) ? Shared(g) : null;

    /// <summary>User-only cache — requires both the user and tenant context.</summary>
    public static string? PerUser(Guid? userGuid, Guid? tenantGuid) =>
        userGuid is not { } u || tenantGuid is not { } t ? null : $"u:{u:N}:{t:N}";
}

namespace prineVio.Data.Api;

/// <summary>
/// Stand-in for the managed-identity (client credentials) token acquisition of a hosted
/// deployment. This machine has no managed identity and reaches no identity endpoint, so it
/// gives no token, and calls go out scoped by the tenant header alone.
/// </summary>
public sealed class ManagedIdentityTokenProvider
{
    /// <summary>The bearer token for the API; null when no identity is available.</summary>
    public Task<string?> GetTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}

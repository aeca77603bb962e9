using prineVio.Data.Tree;

namespace prineVio.Data.Api;

/// <summary>
/// The tenant the API calls are scoped to. The host sets <see cref="TenantGuid"/> once it knows
/// the operator's tenant; <see cref="TenantHeaderHandler"/> sends it with each call, and the tree
/// listens for its changes.
/// </summary>
public sealed class TenantContext : ITreeTenantContext
{
    private Guid? _tenantGuid;

    public Guid? TenantGuid
    {
        get => _tenantGuid;
        set
        {
            if (_tenantGuid == value) return;
            _tenantGuid = value;
            OnChange?.Invoke();
        }
    }

    /// <summary>The tenant's guid, or "local" when no tenant is set.</summary>
    public string TenantCacheScope => _tenantGuid?.ToString("N") ?? "local";

    public event Action? OnChange;

    /// <summary>The scope is set by the host directly, so there is nothing to wait for.</summary>
    public Task EnsureHydratedAsync() => Task.CompletedTask;
}

namespace prineVio.Data.Tree
{
    /// <summary>
    /// Data-layer source of the tenant scope the operator is currently working under,
    /// with a change notification for consumers that cache scope-dependent data.
    /// </summary>
    public interface ITreeTenantContext
    {
        /// <summary>
        /// Current tenant scope; <c>null</c> when there is no tenant scope.
        /// </summary>
        System.Nullable<System.Guid> TenantGuid { get; }

        /// <summary>
        /// Names the locally persisted cache stores for <see cref="TenantGuid"/>.
        /// </summary>
        string TenantCacheScope { get; }

        /// <summary>Raised when the scope changes.</summary>
        event System.Action OnChange;

        /// <summary>
        /// Await hydration of the scope before relying on <see cref="TenantGuid"/>.
        /// </summary>
        System.Threading.Tasks.Task EnsureHydratedAsync();
    }
}

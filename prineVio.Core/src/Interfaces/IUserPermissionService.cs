/*
 * Answers permission, internal-user and tenant-admin checks asynchronously. Invalidate is the only
 * synchronous member.
 */
namespace prineVio.Core.Interfaces;

public interface IUserPermissionService
{
    Task<bool> HasPermissionAsync(string permission, CancellationToken ct = default);

    Task<bool> IsInternalAsync(CancellationToken ct = default);

    Task<bool> IsTenantAdminAsync(CancellationToken ct = default);

    void Invalidate();
}

/*
 * Sends admin audit-log requests to the query client: a paged list read and a CSV export that take
 * the same entity, actor and time-range filters.
 */
using prineVio.Contracts;
using prineVio.Core.Interfaces;

namespace prineVio.Data.Api;

// Admin-only read of audit.auditLog (document 12/13 §4). Pure pass-through
// — the UI hands off filters only, never queries (document 06 §4.6).
public class AuditService : IAuditService
{
    private readonly ApiQueryClient _client;

    public AuditService(ApiQueryClient client) => _client = client;

    /// <summary>
    /// Null filters are forwarded as null, and skip and take default to the first 100 rows;
    /// throwOnFailure is passed through for the client to act on.
    /// </summary>
    public Task<AuditLogListResponse?> GetAuditAsync(
        string? entityType = null, int? actorUserId = null,
        DateTime? fromUtc = null, DateTime? toUtc = null,
        int skip = 0, int take = 100,
        CancellationToken ct = default, bool throwOnFailure = false)
        => _client.ListAuditAsync(entityType, actorUserId, fromUtc, toUtc, skip, take, ct, throwOnFailure);

    /// <summary>
    /// Takes no skip, take or throwOnFailure, so the export is not paged here and any null result
    /// comes straight from the client.
    /// </summary>
    public Task<byte[]?> DownloadAuditCsvAsync(
        string? entityType = null, int? actorUserId = null,
        DateTime? fromUtc = null, DateTime? toUtc = null,
        CancellationToken ct = default)
        => _client.DownloadAuditCsvAsync(entityType, actorUserId, fromUtc, toUtc, ct);
}

/*
 * Reads the audit log either as a page or as CSV bytes, and both calls share the same entity-type,
 * actor and UTC-range filters.
 */
using prineVio.Contracts;

namespace prineVio.Core.Interfaces;

public interface IAuditService
{
    /// <summary>
    /// Only the paged read takes skip, take and throwOnFailure. By default it starts at row 0 and
    /// returns 100 rows.
    /// </summary>
    Task<AuditLogListResponse?> GetAuditAsync(
        string? entityType = null,
        int? actorUserId = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int skip = 0,
        int take = 100,
        CancellationToken ct = default,
        bool throwOnFailure = false);

    /// <summary>Download the filtered audit log as CSV bytes.</summary>
    Task<byte[]> DownloadAuditCsvAsync(
        string? entityType = null,
        int? actorUserId = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        CancellationToken ct = default);
}

using prineVio.Contracts;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Client seam for the data-type anomaly sweep. Backed by the
/// GetDataTypeAuditCandidates / RunDataTypeAudit RPCs; the sweep is event-driven
/// server-side — the panel lists candidates and POSTs a guid, it never sweeps.
/// </summary>
public interface IDataTypeAuditService
{
    /// <summary>
    /// Tables with <see cref="DataTypeAuditCandidateDto.IsStale"/> true — at least
    /// <see cref="DataTypeAuditCandidateDto.UnsweptDml"/> rows modified since their
    /// last anomaly sweep, above the floor AND past cooldown. An empty list is the
    /// "all current" state.
    /// </summary>
    Task<List<DataTypeAuditCandidateDto>> GetCandidatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Run one-table mode on a single guid — explicit single-table request.
    /// </summary>
    Task<bool> RunNowAsync(Guid resourceGuid, CancellationToken ct = default);

    /// <summary>
    /// Run quick mode, which sweeps up to the server-side fleet cap's worth of
    /// stale tables, most-drifted first. The panel lists candidates instead when
    /// more than that are stale; the user runs those one by one.
    /// </summary>
    Task<bool> RunQuickAsync(CancellationToken ct = default);
}

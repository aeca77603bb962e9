/*
 * Reads SLA policies, paged breaches and compliance, and acknowledges a single breach by its long
 * id.
 */
using prineVio.Contracts;

namespace prineVio.Core.Interfaces;

public interface ISlaService
{
    Task<SlaPolicyListResponse?> GetPoliciesAsync(
        int? slaTypeId = null,
        CancellationToken ct = default);

    /// <summary>
    /// skip and take page breaches 100 at a time by default, and slaTypeId optionally narrows them.
    /// </summary>
    Task<SlaBreachListResponse?> GetBreachesAsync(
        bool openOnly = false,
        int? slaTypeId = null,
        int skip = 0,
        int take = 100,
        CancellationToken ct = default);

    Task<bool> AcknowledgeBreachAsync(long slaBreachId, CancellationToken ct = default);

    Task<SlaComplianceResponse?> GetComplianceAsync(CancellationToken ct = default);
}

/*
 * Exposes SLA policies, breaches, breach acknowledgement and compliance by forwarding each call
 * unchanged to the API client, with no caching or mapping.
 */
using prineVio.Core.Interfaces;
using prineVio.Contracts;

namespace prineVio.Data.Api;

public class SlaService : ISlaService
{
    private readonly ApiQueryClient _client;

    public SlaService(ApiQueryClient client)
    {
        _client = client;
    }

    public Task<SlaPolicyListResponse> GetPoliciesAsync(int? slaTypeId = null, CancellationToken ct = default)
        => _client.ListSlaPoliciesAsync(slaTypeId, ct);

    /// <summary>
    /// Breaches are paged by skip and take, defaulting to the first 100, with optional filters for
    /// open breaches and SLA type.
    /// </summary>
    public Task<SlaBreachListResponse> GetBreachesAsync(bool openOnly = false, int? slaTypeId = null, int skip = 0, int take = 100, CancellationToken ct = default)
        => _client.ListSlaBreachesAsync(openOnly, slaTypeId, skip, take, ct);

    public Task<bool> AcknowledgeBreachAsync(long slaBreachId, CancellationToken ct = default)
        => _client.AcknowledgeSlaBreachAsync(slaBreachId, ct);

    public Task<SlaComplianceResponse> GetComplianceAsync(CancellationToken ct = default)
        => _client.GetSlaComplianceAsync(ct);
}

namespace prineVio.Contracts;

/// <summary>One page of what changed in the cloud for this tenant, GET /api/tenant/deltas.</summary>
public class TenantDeltasDto
{
    public List<ApiAttributeDto> Attributes { get; set; } = [];
    public bool HasMore { get; set; }
}

namespace prineVio.Contracts;

/// <summary>One page of what changed in the cloud for this tenant, GET /api/tenant/deltas (no
/// member is read yet: nothing applies the deltas).</summary>
public class TenantDeltasDto
{
}

namespace prineVio.Contracts;

/// <summary>The SLA policies, as the API returns them.</summary>
public class SlaPolicyListResponse { }

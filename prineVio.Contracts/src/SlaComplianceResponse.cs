namespace prineVio.Contracts;

/// <summary>SLA compliance figures, as the API returns them.</summary>
public class SlaComplianceResponse { }

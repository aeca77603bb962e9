namespace prineVio.Contracts;

/// <summary>A page of SLA breaches, as the API returns it.</summary>
public class SlaBreachListResponse { }

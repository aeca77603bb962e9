namespace prineVio.Contracts;

/// <summary>A resource the data-type audit can run on, as the API returns it.</summary>
public class DataTypeAuditCandidateDto { }

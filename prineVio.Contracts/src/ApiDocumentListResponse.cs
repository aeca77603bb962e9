namespace prineVio.Contracts;

/// <summary>A page of documents, as the API returns it.</summary>
public class ApiDocumentListResponse { }

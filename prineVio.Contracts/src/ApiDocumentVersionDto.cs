namespace prineVio.Contracts;

/// <summary>An uploaded document version, as the API returns it.</summary>
public class ApiDocumentVersionDto { }

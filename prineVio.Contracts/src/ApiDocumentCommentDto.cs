namespace prineVio.Contracts;

/// <summary>A comment on a document, as the API returns it.</summary>
public class ApiDocumentCommentDto { }

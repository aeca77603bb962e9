namespace prineVio.Contracts;

/// <summary>A preview of the index-naming policy applied, as the API returns it.</summary>
public class ApiIndexNamingPreviewDto { }

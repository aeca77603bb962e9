namespace prineVio.Contracts;

/// <summary>A stored file, as the API returns it.</summary>
public class ApiFileDto { }

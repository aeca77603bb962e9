namespace prineVio.Contracts.Setup;

/// <summary>A retired reference name, with the type it was retired for when known.</summary>
public sealed record RetiredReferenceName(string Name, int? RetiredTypeId);

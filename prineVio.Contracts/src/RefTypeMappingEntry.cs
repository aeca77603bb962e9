namespace prineVio.Contracts;

public sealed class RefTypeMappingEntry
{
    /// <summary>
    /// Type is init-only and defaults to a new RefTypeEntry rather than null.
    /// </summary>
    public RefTypeEntry Type { get; init; } = new();
}

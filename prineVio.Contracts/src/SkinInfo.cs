namespace prineVio.Contracts;

public sealed class SkinInfo
{
    /// <summary>
    /// Name is init-only and starts empty when not set.
    /// </summary>
    public string Name { get; init; } = "";
}

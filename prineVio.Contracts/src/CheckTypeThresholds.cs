namespace prineVio.Contracts;

/// <summary>The catalogue's warning and critical thresholds of a check type, and their unit.</summary>
public sealed class CheckTypeThresholds
{
    public double? Warning { get; init; }
    public double? Critical { get; init; }
    public string? Unit { get; init; }
}

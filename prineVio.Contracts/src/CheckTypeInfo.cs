/*
 * Holds a check type's optional thresholds, set only at initialisation.
 */
namespace prineVio.Contracts;

public sealed class CheckTypeInfo
{
    public CheckTypeThresholds? Thresholds { get; init; }
}

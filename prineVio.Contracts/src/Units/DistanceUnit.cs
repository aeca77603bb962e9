namespace prineVio.Contracts.Units;

/// <summary>A unit a distance is shown and entered in.</summary>
public enum DistanceUnit
{
    Km,
    Miles
}

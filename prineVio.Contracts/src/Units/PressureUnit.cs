namespace prineVio.Contracts.Units;

/// <summary>A unit a pressure is shown and entered in.</summary>
public enum PressureUnit
{
    Kpa,
    Psi,
    Bar
}

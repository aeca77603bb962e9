namespace prineVio.Contracts.Units;

/// <summary>A unit a temperature is shown and entered in.</summary>
public enum TemperatureUnit
{
    Celsius,
    Fahrenheit
}

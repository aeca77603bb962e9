namespace prineVio.Contracts.Units;

/// <summary>The units a user sees and types values in; stored values are always metric.</summary>
public sealed class DisplayUnitPreferences
{
    public PressureUnit Pressure { get; init; }
    public TemperatureUnit Temperature { get; init; }
    public DistanceUnit Distance { get; init; }

    /// <summary>kPa, Celsius and km: the stored units themselves.</summary>
    public static DisplayUnitPreferences Metric() => new();
}

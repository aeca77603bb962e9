namespace prineVio.Contracts.Units;

/// <summary>Converts a value entered in a display unit to the stored (metric) unit.</summary>
public static class UnitConversion
{
    public static decimal ToKpa(decimal value, PressureUnit from) => from switch
    {
        PressureUnit.Psi => value * 6.894757293168m,
        PressureUnit.Bar => value * 100m,
        _ => value,
    };

    public static decimal ToCelsius(decimal value, TemperatureUnit from) =>
        from == TemperatureUnit.Fahrenheit ? (value - 32m) * 5m / 9m : value;

    public static decimal ToKm(decimal value, DistanceUnit from) =>
        from == DistanceUnit.Miles ? value * 1.609344m : value;
}

/*
 * Converts between OTel log levels and OTLP severity numbers in both directions, using the lowest
 * number of each severity band as that level's number.
 */
using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// Maps OTLP severity numbers (1-24) to <see cref="OTelLogLevel"/> categories.
/// </summary>
public static class OTelSeverityNumbers
{
    /// <summary>
    /// Each constant starts a four-number band; for example, Warn covers 13 to 16.
    /// </summary>
    public const int Trace = 1;
    public const int Debug = 5;
    public const int Info = 9;
    public const int Warn = 13;
    public const int Error = 17;
    public const int Fatal = 21;

    public static int ToSeverityNumber(OTelLogLevel level) => level switch
    {
        OTelLogLevel.Trace => Trace,
        OTelLogLevel.Debug => Debug,
        OTelLogLevel.Information => Info,
        OTelLogLevel.Warning => Warn,
        OTelLogLevel.Error => Error,
        OTelLogLevel.Critical => Fatal,
        _ => Info,
    };

    /// <summary>
    /// The arms are checked from highest to lowest, so 19 gives Error. Zero or less gives Trace,
    /// and anything above 24 gives Critical.
    /// </summary>
    public static OTelLogLevel ToLevel(int severityNumber) => severityNumber switch
    {
        >= Fatal => OTelLogLevel.Critical,
        >= Error => OTelLogLevel.Error,
        >= Warn => OTelLogLevel.Warning,
        >= Info => OTelLogLevel.Information,
        >= Debug => OTelLogLevel.Debug,
        _ => OTelLogLevel.Trace,
    };
}

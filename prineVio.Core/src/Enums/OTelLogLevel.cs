/*
 * Six severity levels ordered by number; Info and Warn are aliases.
 */
namespace prineVio.Core.Enums;

/// <summary>
/// Log-severity levels.
/// </summary>
public enum OTelLogLevel
{
    Trace = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
    Info = Information,
    Warn = Warning
}

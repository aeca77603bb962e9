using Microsoft.Extensions.Logging;

namespace prineVio.Collector.Core.Logging;

/// <summary>
/// A LIVE minimum log level the host flips at runtime — no DI container
/// rebuild. Loggers consult this switch on every call, so a change applies
/// to loggers that already exist.
/// </summary>
public sealed class DynamicLogLevelSwitch
{
    // Read and written through Volatile so a change made on one thread is seen immediately by others.
    private int _level;

    public DynamicLogLevelSwitch(LogLevel initial = LogLevel.Information) => _level = (int)initial;

    // Current minimum level: a log at or above this passes.
    public LogLevel MinLevel { get => (LogLevel)Volatile.Read(ref _level); set => Volatile.Write(ref _level, (int)value); }

    // Returns false on an unrecognized string and leaves the level unchanged.
    // Accepts Trace, Debug, Information, Warning, Error, Critical (case-insensitive).
    public bool TrySetFromString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Enum.TryParse also accepts numeric strings and "None"; "None" disables every logger
        // because IsEnabled rejects it.
        if (!Enum.TryParse<LogLevel>(value, ignoreCase: true, out var level)) return false;
        MinLevel = level;
        return true;
    }
}

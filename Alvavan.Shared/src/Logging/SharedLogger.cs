using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Alvavan.Shared.Logging;

/// <summary>
/// The static logging façade of the desktop libraries. A program hands it its logger; until then
/// messages go to <see cref="Trace"/>.
/// </summary>
public static class SharedLogger
{
    public static ILogger? Logger { get; set; }

    public static void LogDebug(string message) => Write(LogLevel.Debug, message, null);
    public static void LogEvent(string message) => Write(LogLevel.Information, message, null);
    public static void LogWarning(string message) => Write(LogLevel.Warning, message, null);
    public static void LogError(string message) => Write(LogLevel.Error, message, null);
    public static void LogException(Exception exception) => Write(LogLevel.Error, exception.Message, exception);
    public static void LogException(string message, Exception exception) => Write(LogLevel.Error, message, exception);

    // The flag's meaning is not known to the library; the exception is logged either way.
    public static void LogException(Exception exception, bool flag) => LogException(exception);

    private static void Write(LogLevel level, string message, Exception? exception)
    {
        if (Logger != null)
            Logger.Log(level, exception, "{Message}", message);
        else
            Trace.WriteLine($"{level}: {message}{(exception == null ? "" : Environment.NewLine + exception)}");
    }
}

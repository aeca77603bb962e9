using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using prineVio.Collector.Core.Logging;

namespace prineVio.Collector;

/// <summary>
/// The program's log for both verbs: the console (the journal, under systemd) and the local log
/// file. The level switch alone decides what passes, and every line is redacted.
/// </summary>
public static class CollectorLogging
{
    public static ILoggingBuilder AddCollectorLogging(this ILoggingBuilder logging, CollectorSettings settings, DynamicLogLevelSwitch levelSwitch)
        => logging.SetMinimumLevel(LogLevel.Trace)
            .AddFilter<ConsoleLoggerProvider>(level => level >= levelSwitch.MinLevel)
            .AddConsole(o => o.FormatterName = RedactingConsoleFormatter.FormatName)
            .AddConsoleFormatter<RedactingConsoleFormatter, ConsoleFormatterOptions>()
            .AddProvider(new FileLoggerProvider(new FileLogSink(Path.Combine(settings.DataDirectory!, "logs")), levelSwitch));

    /// <summary>
    /// A console line as "Level: category: message" and the exception below it, both scrubbed like
    /// the file log's; under systemd each line starts with its journal priority.
    /// </summary>
    private sealed class RedactingConsoleFormatter() : ConsoleFormatter(FormatName)
    {
        public const string FormatName = "redacted";

        public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
        {
            var message = logEntry.Formatter(logEntry.State, logEntry.Exception);
            if (string.IsNullOrEmpty(message) && logEntry.Exception is null) return;
            var priority = !SystemdHelpers.IsSystemdService() ? "" : logEntry.LogLevel switch
            {
                LogLevel.Critical => "<2>", LogLevel.Error => "<3>", LogLevel.Warning => "<4>", LogLevel.Information => "<6>", _ => "<7>",
            };
            textWriter.WriteLine($"{priority}{logEntry.LogLevel}: {logEntry.Category}: {LogRedaction.Scrub(message)}");
            if (logEntry.Exception is not null) textWriter.WriteLine(LogRedaction.Scrub(logEntry.Exception.ToString()));
        }
    }
}

using Microsoft.Extensions.Logging;

namespace prineVio.Collector.Core.Logging;

/// <summary>
/// <see cref="ILoggerProvider"/> wiring logging → local rolling text file. It emits
/// EVERY category and level the <see cref="DynamicLogLevelSwitch"/> captures — no
/// category filtering. Mirrors <see cref="BufferingLoggerProvider"/> except the
/// terminal step uses <see cref="FileLogSink"/> instead of <see cref="InMemoryLogBuffer"/>.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLogSink _sink;
    private readonly DynamicLogLevelSwitch _switch;

    public FileLoggerProvider(FileLogSink sink, DynamicLogLevelSwitch levelSwitch)
    {
        _sink = sink;
        _switch = levelSwitch;
    }

    /// <summary>
    /// Every logger shares one sink and one switch, so all categories write through the sink's
    /// single lock.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _sink, _switch);

    public void Dispose()
    {
        // The owner disposes the FileLogSink; provider disposal is a noop.
    }

    /// <summary>The per-category logger that writes each enabled entry to the <see cref="FileLogSink"/>.</summary>
    private sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly FileLogSink _sink;
        private readonly DynamicLogLevelSwitch _switch;

        public FileLogger(string category, FileLogSink sink, DynamicLogLevelSwitch levelSwitch)
        {
            _category = category;
            _sink = sink;
            _switch = levelSwitch;
        }

        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Uses only this switch; a ship switch has no effect on the file log.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && logLevel >= _switch.MinLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            if (formatter is null) return;
            var msg = formatter(state, exception);
            // Same empty-message rule as the buffering logger, so both outputs drop the same
            // lines.
            if (string.IsNullOrEmpty(msg) && exception is null) return;
            // Secrets are scrubbed inside the sink's formatter, not here.
            _sink.Write(logLevel, _category, msg, exception);
        }
    }
}

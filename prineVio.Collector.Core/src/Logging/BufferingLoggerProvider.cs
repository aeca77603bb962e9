using Microsoft.Extensions.Logging;

namespace prineVio.Collector.Core.Logging;

/// <summary>
/// Logger provider that captures every ILogger category into the
/// <see cref="InMemoryLogBuffer"/>. No category is filtered here: the capture and
/// ship switches decide volume, and the buffer decides what is shipped and what
/// is kept as context (see <see cref="InMemoryLogBuffer.Offer"/>).
/// </summary>
public sealed class BufferingLoggerProvider : ILoggerProvider
{
    private readonly InMemoryLogBuffer _buffer;
    private readonly DynamicLogLevelSwitch _capture;
    private readonly DynamicLogLevelSwitch _ship;

    /// <param name="buffer">The diagnostic buffer.</param>
    /// <param name="levelSwitch">The capture switch; every ILogger category
    /// is captured at this level into <paramref name="buffer"/>.</param>
    /// <param name="shipSwitch">The ship switch — what the platform is allowed to
    /// see. Defaults to <paramref name="levelSwitch"/>. The ship level is enforced
    /// in <see cref="InMemoryLogBuffer.Offer"/>.</param>
    public BufferingLoggerProvider(InMemoryLogBuffer buffer,
        DynamicLogLevelSwitch levelSwitch, DynamicLogLevelSwitch? shipSwitch = null)
    {
        _buffer = buffer;
        _capture = levelSwitch;
        // With no ship switch, shipping and capture share one switch, so every captured line meets
        // the ship level and the context ring never fills.
        _ship = shipSwitch ?? levelSwitch;
    }

    public ILogger CreateLogger(string categoryName)
        => new BufferingLogger(categoryName, _buffer, _capture, _ship);

    public void Dispose() { }

    private sealed class BufferingLogger : ILogger
    {
        private readonly string _category;
        private readonly InMemoryLogBuffer _buffer;
        private readonly DynamicLogLevelSwitch _capture;
        private readonly DynamicLogLevelSwitch _ship;

        public BufferingLogger(string category, InMemoryLogBuffer buffer,
            DynamicLogLevelSwitch captureSwitch, DynamicLogLevelSwitch shipSwitch)
        {
            _category = category;
            _buffer = buffer;
            _capture = captureSwitch;
            _ship = shipSwitch;
        }

        // Effective capture level: the more verbose of the capture and ship switches.
        private LogLevel CaptureLevel
        {
            get
            {
                // Both switches are read on every call, so runtime changes to either take effect
                // without recreating loggers.
                var c = _capture.MinLevel;
                var s = _ship.MinLevel;
                // Example: capture at Warning and ship at Information gives Information, so
                // Information lines reach the buffer and ship.
                return (int)s < (int)c ? s : c; // the MORE verbose of the two: a line passes if EITHER wants it
            }
        }

        /// <summary>
        /// Scopes are not supported; nothing from a scope reaches the buffer.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && logLevel >= CaptureLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            if (formatter is null) return;
            var msg = formatter(state, exception);
            // Empty messages with no exception carry nothing and are dropped; an exception with an
            // empty message is still kept.
            if (string.IsNullOrEmpty(msg) && exception is null) return;

            // No category filter: the buffer decides shipping against the ship level.
            _buffer.Offer(new BufferedLogEntry(
                DateTime.UtcNow, logLevel, _category, msg,
                exception is null ? null : exception.ToString()), _ship.MinLevel);
        }
    }
}

/*
 * Adapts Microsoft.Extensions.Logging to IAfLogger and also gives a logger that does nothing.
 * AfLogger passes each call to the injected ILogger<T> at the matching LogLevel. The template and
 * args go through unchanged, so structured placeholders still work. AfNullLogger drops every call
 * and is shared through one static instance for each T.
 */
using Microsoft.Extensions.Logging;

namespace Alvavan.Shared.Logging;

/// <summary>
/// Lets a program register <see cref="IAfLogger{T}"/> over Microsoft.Extensions.Logging:
/// <c>services.AddSingleton(typeof(IAfLogger&lt;&gt;), typeof(AfLogger&lt;&gt;))</c>.
/// </summary>
public sealed class AfLogger<T> : IAfLogger<T>
{
    /// <summary>
    /// Held as the non-generic ILogger. The category was already fixed to T when ILogger&lt;T&gt;
    /// was created.
    /// </summary>
    private readonly ILogger _logger;

    public AfLogger(ILogger<T> logger) => _logger = logger;

    /// <summary>
    /// Trace and Information have no exception overloads, because IAfLogger declares none.
    /// </summary>
    public void LogTrace(string message, params object?[] args) => _logger.Log(LogLevel.Trace, message, args);
    public void LogDebug(string message, params object?[] args) => _logger.Log(LogLevel.Debug, message, args);
    public void LogDebug(Exception? exception, string message, params object?[] args) => _logger.Log(LogLevel.Debug, exception, message, args);
    public void LogInformation(string message, params object?[] args) => _logger.Log(LogLevel.Information, message, args);
    public void LogWarning(string message, params object?[] args) => _logger.Log(LogLevel.Warning, message, args);
    public void LogWarning(Exception? exception, string message, params object?[] args) => _logger.Log(LogLevel.Warning, exception, message, args);
    public void LogError(string message, params object?[] args) => _logger.Log(LogLevel.Error, message, args);
    public void LogError(Exception? exception, string message, params object?[] args) => _logger.Log(LogLevel.Error, exception, message, args);
}

/// <summary>A logger that drops everything, for callers given no logger.</summary>
public sealed class AfNullLogger<T> : IAfLogger<T>
{
    /// <summary>
    /// One shared instance is enough because it holds no state. Each closed T gets its own
    /// instance.
    /// </summary>
    public static readonly AfNullLogger<T> Instance = new();

    public void LogTrace(string message, params object?[] args) { }
    public void LogDebug(string message, params object?[] args) { }
    public void LogDebug(Exception? exception, string message, params object?[] args) { }
    public void LogInformation(string message, params object?[] args) { }
    public void LogWarning(string message, params object?[] args) { }
    public void LogWarning(Exception? exception, string message, params object?[] args) { }
    public void LogError(string message, params object?[] args) { }
    public void LogError(Exception? exception, string message, params object?[] args) { }
}

namespace Alvavan.Shared.Logging;

/// <summary>The product's logger: message templates as Microsoft.Extensions.Logging takes them.</summary>
public interface IAfLogger
{
    void LogTrace(string message, params object?[] args);
    void LogDebug(string message, params object?[] args);
    void LogDebug(Exception? exception, string message, params object?[] args);
    void LogInformation(string message, params object?[] args);
    void LogWarning(string message, params object?[] args);
    void LogWarning(Exception? exception, string message, params object?[] args);
    void LogError(string message, params object?[] args);
    void LogError(Exception? exception, string message, params object?[] args);
}

/// <summary>A logger whose category is <typeparamref name="T"/>.</summary>
public interface IAfLogger<out T> : IAfLogger
{
}

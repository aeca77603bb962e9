/*
 * Records one connection check's outcome: success or failure, the error text, elapsed
 * milliseconds, the server version on success, and the UTC time at which the result was built.
 */
namespace prineVio.Database;

public sealed record ConnectionProbeResult(
    bool Ok,
    string? ErrorMessage,
    double LatencyMs,
    string? ServerVersion,
    DateTime CheckedAtUtc)
{
    public static ConnectionProbeResult Success(TimeSpan latency, string? serverVersion)
    {
        return new ConnectionProbeResult(true, null, latency.TotalMilliseconds, serverVersion, DateTime.UtcNow);
    }

    public static ConnectionProbeResult Failed(string message, TimeSpan latency)
    {
        // A failure still keeps its elapsed time, but never a server version.
        return new ConnectionProbeResult(false, message, latency.TotalMilliseconds, null, DateTime.UtcNow);
    }
}

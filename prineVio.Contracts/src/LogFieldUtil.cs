using System.Globalization;

namespace prineVio.Contracts;

/// <summary>Turns the raw timestamp and severity columns of a log source into log record fields.</summary>
public static class LogFieldUtil
{
    /// <summary>
    /// A timestamp value as UTC. A value without a zone is taken as UTC already; text is parsed
    /// invariantly. Anything else, or text that is no date, gives <paramref name="fallback"/>.
    /// </summary>
    public static DateTime ToUtc(object? value, DateTime fallback) => value switch
    {
        DateTimeOffset dto => dto.UtcDateTime,
        DateTime { Kind: DateTimeKind.Local } dt => dt.ToUniversalTime(),
        DateTime dt => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
        string text when DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) => parsed,
        _ => fallback,
    };

    /// <summary>
    /// A source's severity as an OpenTelemetry severity number (1-24: 5 debug, 9 info, 13 warn,
    /// 17 error, 21 fatal). "syslog" reads 0 (emergency) to 7 (debug); "mssql" reads SQL Server
    /// error severities 0-25; any other scheme is taken as OpenTelemetry already.
    /// </summary>
    public static int ResolveOtelSeverity(int raw, string? scheme)
    {
        switch (scheme?.Trim().ToLowerInvariant())
        {
            case "syslog":
                return raw switch
                {
                    <= 2 => 21,
                    3 => 17,
                    4 => 13,
                    5 => 10,
                    6 => 9,
                    _ => 5,
                };
            case "mssql":
                return raw switch
                {
                    <= 10 => 9,
                    <= 16 => 17,
                    <= 19 => 18,
                    _ => 21,
                };
            default:
                return Math.Clamp(raw, 1, 24);
        }
    }
}

using System.Collections.Concurrent;

namespace prineVio.Core.Utility;

/// <summary>
/// Cached resolver and converter for time zones, used when rendering
/// UTC timestamps in a display zone.
/// </summary>
public static class DisplayTimeZone
{
    /// <summary>
    /// Keys are compared ignoring case, so "america/new_york" and "America/New_York" share one
    /// cached zone.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TimeZoneInfo> _zoneCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolve an IANA zone id (e.g. <c>America/New_York</c>) to a
    /// <see cref="TimeZoneInfo"/>. Falls back to <see cref="TimeZoneInfo.Utc"/>
    /// when the value is null or the zone is unknown.
    /// </summary>
    public static TimeZoneInfo Resolve(string? ianaTz)
    {
        if (string.IsNullOrWhiteSpace(ianaTz)) return TimeZoneInfo.Utc;

        // Unknown ids are cached as UTC too, so a failed lookup is not retried while the process
        // runs.
        return _zoneCache.GetOrAdd(ianaTz, id =>
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch
            {
                // Any exception, not only zone-not-found, maps to UTC.
                return TimeZoneInfo.Utc;
            }
        });
    }

    /// <summary>
    /// Convert a UTC <see cref="DateTime"/> to the display zone.
    /// The input is marked as UTC if its Kind is not already Utc.
    /// </summary>
    public static DateTime FromUtc(DateTime utc, string? ianaTz)
    {
        // ConvertTimeFromUtc throws for a Local-kind input. EnsureUtc relabels the value without
        // shifting its clock reading.
        return TimeZoneInfo.ConvertTimeFromUtc(EnsureUtc(utc), Resolve(ianaTz));
    }

    /// <summary>
    /// Ensure a UTC <see cref="DateTime"/> is marked as UTC kind so that
    /// <see cref="TimeZoneInfo.ConvertTimeFromUtc"/> can operate on it.
    /// </summary>
    public static DateTime EnsureUtc(DateTime utc)
        => utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
}

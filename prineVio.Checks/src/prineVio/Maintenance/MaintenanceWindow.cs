/*
 * Models a recurring local-time maintenance window and answers whether it is open at a given
 * instant, and where its current or next occurrence falls in UTC. Every query converts the instant
 * into the window's time zone and tests the day and time there. Occurrence and ToUtc then map an
 * occurrence's local bounds back to UTC. When Start is later than End the window runs past
 * midnight and belongs to the day it starts on, and equal Start and End mean the whole day.
 * TryParse builds windows from loose text and fails only on the times; day and zone text fall back
 * to every day and UTC.
 */
using System.Globalization;

namespace prineVio.Maintenance;

public sealed record MaintenanceWindow(IReadOnlySet<DayOfWeek> Days, TimeOnly Start, TimeOnly End, TimeZoneInfo TimeZone)
{
    /// <summary>
    /// Case-insensitive map of single day names and abbreviations, so lookups work on the token as
    /// written. Group words such as weekdays are handled in ParseDays instead.
    /// </summary>
    private static readonly Dictionary<string, DayOfWeek> DayTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mon"] = DayOfWeek.Monday, ["monday"] = DayOfWeek.Monday,
        ["tue"] = DayOfWeek.Tuesday, ["tues"] = DayOfWeek.Tuesday, ["tuesday"] = DayOfWeek.Tuesday,
        ["wed"] = DayOfWeek.Wednesday, ["weds"] = DayOfWeek.Wednesday, ["wednesday"] = DayOfWeek.Wednesday,
        ["thu"] = DayOfWeek.Thursday, ["thur"] = DayOfWeek.Thursday, ["thurs"] = DayOfWeek.Thursday, ["thursday"] = DayOfWeek.Thursday,
        ["fri"] = DayOfWeek.Friday, ["friday"] = DayOfWeek.Friday,
        ["sat"] = DayOfWeek.Saturday, ["saturday"] = DayOfWeek.Saturday,
        ["sun"] = DayOfWeek.Sunday, ["sunday"] = DayOfWeek.Sunday
    };

    private static readonly HashSet<DayOfWeek> Weekdays = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
    private static readonly HashSet<DayOfWeek> Weekends = [DayOfWeek.Saturday, DayOfWeek.Sunday];

    /// <summary>
    /// Every day (empty set), 01:00 to 05:00 UTC. It is the fallback when neither configuration nor
    /// measurement supplies a window.
    /// </summary>
    public static MaintenanceWindow ConservativeDefault { get; } = new(new HashSet<DayOfWeek>(), new TimeOnly(1, 0), new TimeOnly(5, 0), TimeZoneInfo.Utc);

    public bool IsOpen(DateTimeOffset nowUtc)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(nowUtc, TimeZone);
        TimeOnly t = TimeOnly.FromTimeSpan(local.TimeOfDay);
        DayOfWeek today = local.DayOfWeek;
        // Weekday before today, wrapping Sunday (0) to Saturday (6). A wrapping window needs it
        // because its after-midnight part belongs to the previous day's occurrence.
        DayOfWeek previous = (DayOfWeek)(((int)today + 6) % 7);
        // Equal bounds mean open all day on allowed days.
        if (Start == End) return DayAllowed(today);
        // A same-day window is half-open: open at Start, closed at End.
        if (Start < End) return t >= Start && t < End && DayAllowed(today);
        // Wrapping window, e.g. 22:00–02:00 with Days {Friday}: Friday 23:00 passes the first
        // test, and Saturday 01:30 passes the second through previous = Friday. Saturday 23:00
        // fails both.
        return (t >= Start && DayAllowed(today)) || (t < End && DayAllowed(previous));
    }

    /// <summary>
    /// An empty Days set means every day, so the set can't express a window that never opens.
    /// </summary>
    private bool DayAllowed(DayOfWeek day) => Days.Count == 0 || Days.Contains(day);

    /// <summary>
    /// Runs the same tests as IsOpen but returns the UTC bounds of the occurrence containing
    /// nowUtc, or null when closed. After midnight in a wrapping window, that occurrence is
    /// anchored on the previous date.
    /// </summary>
    public (DateTimeOffset StartUtc, DateTimeOffset EndUtc)? TryGetCurrentOccurrence(DateTimeOffset nowUtc)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(nowUtc, TimeZone);
        TimeOnly t = TimeOnly.FromTimeSpan(local.TimeOfDay);
        DateOnly anchor = DateOnly.FromDateTime(local.DateTime);
        DateOnly previous = anchor.AddDays(-1);

        if (Start == End)
            return DayAllowed(anchor.DayOfWeek) ? Occurrence(anchor) : null;
        if (Start < End)
            return t >= Start && t < End && DayAllowed(anchor.DayOfWeek) ? Occurrence(anchor) : null;
        if (t >= Start && DayAllowed(anchor.DayOfWeek)) return Occurrence(anchor);
        if (t < End && DayAllowed(previous.DayOfWeek)) return Occurrence(previous);
        return null;
    }

    public (DateTimeOffset StartUtc, DateTimeOffset EndUtc)? TryGetNextOccurrence(DateTimeOffset nowUtc)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(nowUtc, TimeZone);
        DateOnly anchor = DateOnly.FromDateTime(local.DateTime);
        // Scans today and the next seven days, so a weekly day whose start today has passed is
        // found again a week later. An occurrence already in progress is skipped because its start
        // is not after nowUtc.
        for (int offset = 0; offset <= 7; offset++)
        {
            var day = anchor.AddDays(offset);
            if (!DayAllowed(day.DayOfWeek)) continue;
            var occurrence = Occurrence(day);
            if (occurrence.StartUtc > nowUtc) return occurrence;
        }
        return null;
    }

    /// <summary>
    /// Local bounds for the occurrence starting on anchorDay: the whole day for equal bounds, the
    /// same day for Start &lt; End, otherwise ending on the next day.
    /// </summary>
    private (DateTimeOffset StartUtc, DateTimeOffset EndUtc) Occurrence(DateOnly anchorDay)
    {
        if (Start == End)
            return (ToUtc(anchorDay, TimeOnly.MinValue), ToUtc(anchorDay.AddDays(1), TimeOnly.MinValue));
        if (Start < End)
            return (ToUtc(anchorDay, Start), ToUtc(anchorDay, End));
        return (ToUtc(anchorDay, Start), ToUtc(anchorDay.AddDays(1), End));
    }

    private DateTimeOffset ToUtc(DateOnly date, TimeOnly time)
    {
        DateTime unspecified = date.ToDateTime(time, DateTimeKind.Unspecified);
        // Local times inside a daylight-saving gap don't exist, so they are moved forward by the
        // offset change. For example, +01:00 the day before and +02:00 the day after move 02:30 to
        // 03:30.
        if (TimeZone.IsInvalidTime(unspecified))
        {
            TimeSpan previous = TimeZone.GetUtcOffset(unspecified.AddDays(-1));
            TimeSpan next = TimeZone.GetUtcOffset(unspecified.AddDays(1));
            unspecified = unspecified.Add(next - previous);
        }
        return TimeZoneInfo.ConvertTimeToUtc(unspecified, TimeZone);
    }

    /// <summary>
    /// The escaped colon keeps the separator literal, and invariant culture gives output like
    /// 01:00.
    /// </summary>
    public string StartText => Start.ToString("HH\\:mm", CultureInfo.InvariantCulture);
    public string EndText => End.ToString("HH\\:mm", CultureInfo.InvariantCulture);

    public string Describe()
    {
        // Days appear in the set's enumeration order; ConservativeDefault describes as "every day,
        // 01:00–05:00 UTC".
        string days = Days.Count == 0 ? "every day" : string.Join(", ", Days.Select(d => d.ToString()));
        string zone = TimeZone.Equals(TimeZoneInfo.Utc) ? "UTC" : TimeZone.Id;
        return $"{days}, {StartText}–{EndText} {zone}";
    }

    public static MaintenanceWindow? TryParse(string? days, string? start, string? end, string? timeZone)
    {
        // Only blank or unreadable times make parsing fail; day and zone text never do.
        if (!TryParseTime(start, out TimeOnly s) || !TryParseTime(end, out TimeOnly e)) return null;
        return new MaintenanceWindow(ParseDays(days), s, e, ResolveTimeZone(timeZone));
    }

    private static bool TryParseTime(string? raw, out TimeOnly value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        return TimeOnly.TryParse(raw.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Tokens are split on commas, semicolons and spaces, so "weekdays, sat" gives Monday to
    /// Saturday. Unrecognised tokens are dropped, and text with none recognised yields the empty
    /// set, which means every day.
    /// </summary>
    private static IReadOnlySet<DayOfWeek> ParseDays(string? days)
    {
        if (string.IsNullOrWhiteSpace(days)) return new HashSet<DayOfWeek>();
        var result = new HashSet<DayOfWeek>();
        foreach (string token in days.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (token.ToLowerInvariant())
            {
                // Any all-days word returns the empty set at once, discarding days already
                // collected.
                case "all" or "daily" or "everyday" or "every-day": return new HashSet<DayOfWeek>();
                case "weekdays" or "weekday": result.UnionWith(Weekdays); break;
                case "weekends" or "weekend": result.UnionWith(Weekends); break;
                default:
                    if (DayTokens.TryGetValue(token, out DayOfWeek day)) result.Add(day);
                    break;
            }
        }
        return result;
    }

    private static TimeZoneInfo ResolveTimeZone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return TimeZoneInfo.Utc;
        // Any lookup failure, such as an unknown id, falls back to UTC.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id.Trim()); }
        catch { return TimeZoneInfo.Utc; }
    }
}

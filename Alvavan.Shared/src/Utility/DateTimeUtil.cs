namespace Alvavan.Shared.Utility;

public static class DateTimeUtil
{
    /// <summary>How long ago (or ahead) a time is, in its largest whole unit, e.g. "3 days".</summary>
    public static string FormatDifferenceFromNow(DateTime dateTime)
    {
        // "Now" is taken in the same kind as the input: UTC for UTC, and local for both Local and
        // Unspecified.
        DateTime now = dateTime.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now;
        // Duration makes past and future times read alike.
        TimeSpan span = (now - dateTime).Duration();
        // A month is 30 days and a year 365, so 400 days gives "1 year" and 59 days gives "1
        // month".
        if (span.TotalDays >= 365) return Plural((int)(span.TotalDays / 365), "year");
        if (span.TotalDays >= 30) return Plural((int)(span.TotalDays / 30), "month");
        if (span.TotalDays >= 1) return Plural((int)span.TotalDays, "day");
        if (span.TotalHours >= 1) return Plural((int)span.TotalHours, "hour");
        if (span.TotalMinutes >= 1) return Plural((int)span.TotalMinutes, "minute");
        // Under one second gives "0 seconds".
        return Plural((int)span.TotalSeconds, "second");
    }

    private static string Plural(int count, string unit) => count + " " + unit + (count == 1 ? "" : "s");
}

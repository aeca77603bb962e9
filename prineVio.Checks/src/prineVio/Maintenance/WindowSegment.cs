namespace prineVio.Maintenance;

/// <summary>One contiguous part of a declared maintenance window, with the load that the
/// anomaly engine counted as normal during it.</summary>
/// <remarks>
/// <para>
/// A declared window is a single span, but the load shape inside it is whatever the telemetry
/// shows: during a weekday refresh the evenings run corpus workers hot while the midday stays
/// at the usual level, so one averaged baseline is wrong for most of the span. A segment is the
/// part of a window that behaved the same, however the engine found each one and labelled
/// with what it means; the mean load is the baseline that the engine suppressed anomalies
/// against in that part.
/// </para>
/// <para>
/// Segmentation is an engine concern and the times are engine output, not authored
/// <see cref="MaintenanceWindow"/> data: a segment applies when the metric falls inside this
/// span of the day, the same matching an authored window uses. Segments do not overlap.
/// </para>
/// </remarks>
/// <param name="Start">The local start of the part of the window.</param>
/// <param name="End">The local end of the part. At or before <paramref name="Start"/> when it
/// lies across midnight.</param>
/// <param name="MeanLoad">Mean load over the segment, in the unit of the metric the window was
/// proposed for.</param>
public sealed record WindowSegment(TimeOnly Start, TimeOnly End, double MeanLoad)
{
    /// <summary>Whether the segment crosses midnight, the overnight case an authored window
    /// also expresses.</summary>
    public bool WrapsMidnight => End <= Start;

    /// <summary>
    /// Builds the authored-window shape the engine consumes for this segment's span, with no
    /// day restriction of its own, because the owning declaration already restricts the days
    /// and a second restriction here could only hide part of the segment.
    /// </summary>
    /// <param name="timeZone">The zone the segment's local times are read in.</param>
    public MaintenanceWindow ToMaintenanceWindow(TimeZoneInfo timeZone) =>
        new(new HashSet<DayOfWeek>(), Start, End, timeZone);

    /// <summary>The segment's start in <c>HH:mm</c>.</summary>
    public string StartText => Start.ToString("HH\\:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary><see cref="StartText"/> for the end.</summary>
    public string EndText => End.ToString("HH\\:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The segment as shown next to the value it was found for, stating the zone the
    /// times are read in so the figure cannot be read against the wrong day boundary.
    /// Presentation code must use this rather than formatting the times itself.</summary>
    /// <param name="timeZone">The zone the segment's local times are read in.</param>
    public string Describe(TimeZoneInfo timeZone) =>
        $"{StartText}–{EndText} {(timeZone.Equals(TimeZoneInfo.Utc) ? "UTC" : timeZone.Id)}";
}

/*
 * Carries the result of measuring a window (best segment, sample count, coverage) and of resolving
 * one. A resolved window pairs a window with a source label of configured, utilisation or default.
 */
namespace prineVio.Maintenance;

public readonly record struct MeasuredWindow(WindowSegment? Best, int SampleCount, double Coverage)
{
    public static MeasuredWindow None => new(null, 0, 0);
}

public sealed record ResolvedWindow(MaintenanceWindow Window, string Source, int SampleCount, double Coverage)
{
    public const string Configured = "configured";
    public const string Utilisation = "utilisation";
    public const string Default = "default";

    public static ResolvedWindow ConservativeDefault { get; } = new(MaintenanceWindow.ConservativeDefault, Default, 0, 0);

    public static ResolvedWindow FromMeasured(MeasuredWindow measured)
    {
        WindowSegment? best = measured.Best;
        // A missing segment gives the conservative window labelled default but keeps the measured
        // counts. Otherwise the segment is converted using UTC.
        if (best is null) return new ResolvedWindow(MaintenanceWindow.ConservativeDefault, Default, measured.SampleCount, measured.Coverage);
        return new ResolvedWindow(best.ToMaintenanceWindow(TimeZoneInfo.Utc), Utilisation, measured.SampleCount, measured.Coverage);
    }
}

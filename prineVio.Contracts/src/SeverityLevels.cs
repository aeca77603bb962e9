namespace prineVio.Contracts;

/// <summary>
/// The severity vocabulary written into captured findings: Critical, Error, High, Medium, Low and Info;
/// and the numeric grade scale checks report on. Grades step in bands of four points, e.g. the
/// actionable (critical, warning) pair is (24, 20) and the high pair (20, 16).
/// </summary>
public static class SeverityLevels
{
    public const int Blocker = 28;
    public const int Critical = 24;
    public const int Error = 20;
    public const int Warning = 16;
    public const int Minor = 12;

    /// <summary>The width of one band on the grade scale.</summary>
    private const double BandWidth = 4;

    /// <summary>
    /// The capture label a raw severity stands for, matched without regard to case or surrounding
    /// space: "Warning" is Medium and "Information"/"Informational" are Info. Null for a blank or
    /// unknown label.
    /// </summary>
    public static string? Normalise(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "critical" => "Critical",
        "error" => "Error",
        "high" => "High",
        "medium" or "warning" => "Medium",
        "low" => "Low",
        "info" or "information" or "informational" => "Info",
        _ => null,
    };

    /// <summary>
    /// The status label of a grade: 21 and above Critical, then High from 17, Medium from 14,
    /// Low from 11, Info above 0, and Pass for 0 or less.
    /// </summary>
    public static string FromScore(double score) => score switch
    {
        >= 21 => "Critical",
        >= 17 => "High",
        >= 14 => "Medium",
        >= 11 => "Low",
        > 0 => "Info",
        _ => "Pass",
    };

    /// <summary>
    /// Moves a grade by <paramref name="bands"/> bands (positive is more severe), never below
    /// <paramref name="floor"/> (0 when not given) nor above <see cref="Blocker"/>. A pass
    /// (0 or less) stays as it is: shifting must not make a finding out of nothing.
    /// </summary>
    public static double Shift(double grade, int bands, double? floor = null)
    {
        if (grade <= 0) return grade;
        return Math.Min(Blocker, Math.Max(floor ?? 0, grade + bands * BandWidth));
    }
}

namespace prineVio.Contracts;

/// <summary>
/// The capture vocabulary of severities (the labels written into findings and events) and the
/// numeric grade scale checks report on. Grades step in bands of four points, e.g. the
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

    private static readonly string[] Labels = ["Critical", "Error", "High", "Medium", "Low", "Info"];

    /// <summary>
    /// The canonical label of a severity, matched ignoring case and surrounding blanks;
    /// "Warning" reads as "Medium" and "Information" as "Info". Null for a blank or unknown one.
    /// </summary>
    public static string? Normalise(string? severity)
    {
        string text = severity?.Trim() ?? string.Empty;
        if (text.Equals("Warning", StringComparison.OrdinalIgnoreCase)) return "Medium";
        if (text.Equals("Information", StringComparison.OrdinalIgnoreCase)) return "Info";
        return Labels.FirstOrDefault(label => label.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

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

namespace prineVio.Contracts;

/// <summary>
/// The severity vocabulary written into captured findings: Critical, Error, High, Medium, Low and Info.
/// </summary>
public static class SeverityLevels
{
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
}

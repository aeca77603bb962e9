/*
 * Reference data for one alert type: its name and optional display name, the operator and
 * threshold, severity, active flag, and optional target resource type and input type names.
 */
namespace prineVio.Contracts;

public class AlertTypeRefDto
{
    public int AlertTypeId { get; set; }
    public string AlertTypeName { get; set; } = "";
    public string? DisplayName { get; set; }
    public string Operator { get; set; } = "";
    public double Threshold { get; set; }
    public string? Severity { get; set; }
    public bool IsActive { get; set; }
    public string? TargetResourceTypeName { get; set; }
    public string? InputTypeName { get; set; }
}

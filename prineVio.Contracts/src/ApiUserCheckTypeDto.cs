/*
 * Describes one check type: identity, display text, category, target resource type, default
 * severity and interval, version, analysis script and CEL expressions.
 */
namespace prineVio.Contracts;

public class ApiUserCheckTypeDto
{
    public int CheckTypeId { get; set; }
    public string CheckTypeName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Category { get; set; }
    public string? Description { get; set; }
    public int? TargetResourceTypeId { get; set; }
    public string? DefaultSeverity { get; set; }
    public string? AnalysisScript { get; set; }
    /// <summary>
    /// The CEL expressions arrive as one JSON string, not as a parsed list.
    /// </summary>
    public string? CelExpressionsJson { get; set; }
    public int Version { get; set; }
    public int DefaultIntervalSeconds { get; set; }
}

using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// View model for an alert type row on the Alert Types page. <c>Threshold</c> is the effective
/// threshold (the tenant override if one exists, otherwise the catalogue default).
/// </summary>
public class WebAlertType
{
    /// <summary>Primary key of the alert type catalogue row.</summary>
    public int AlertTypeId { get; set; }

    /// <summary>Human-readable alert type name, e.g. "low disk free".</summary>
    [MaxLength(200)]
    public string AlertTypeName { get; set; } = "";

    /// <summary>Display name of the alert type.</summary>
    [MaxLength(200)]
    public string? DisplayName { get; set; }

    /// <summary>Display name of the resource type the rule applies to, e.g. "Disk".</summary>
    [MaxLength(200)]
    public string? TargetResourceTypeName { get; set; }

    /// <summary>Display name of the supporting check's <c>InputType</c>, e.g. "Long Integer".</summary>
    [MaxLength(200)]
    public string? InputTypeName { get; set; }

    /// <summary>Comparison operator copied from the alert type, e.g. "&lt;".</summary>
    [MaxLength(10)]
    public string? Operator { get; set; }

    /// <summary>Effective threshold: the tenant override if one exists, otherwise the catalogue default.</summary>
    public double Threshold { get; set; }

    /// <summary>Severity name from the catalogue, e.g. "Critical".</summary>
    [MaxLength(50)]
    public string? Severity { get; set; }
}

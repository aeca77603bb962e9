using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// View model for a check type row on the Check Types page. <c>DefaultIntervalSeconds</c> is the
/// catalogue default re-check cadence. <c>Category</c> groups the sortable grid.
/// </summary>
public class WebCheckType
{
    /// <summary>Primary key of the check type catalogue row.</summary>
    public int CheckTypeId { get; set; }

    /// <summary>Category name, e.g. "Active Directory".</summary>
    [StringLength(50)]
    public string? Category { get; set; }

    /// <summary>Human-readable check type name.</summary>
    [StringLength(200)]
    public string Name { get; set; } = "";

    /// <summary>Description column shown in the grid.</summary>
    [StringLength(2000)]
    public string? Description { get; set; }

    /// <summary>Display name of the check type.</summary>
    [StringLength(200)]
    public string DisplayName { get; set; } = "";

    /// <summary>Whether the check type is enabled.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Id of the resource type this check type applies to, or null.</summary>
    public int? TargetResourceTypeId { get; set; }

    /// <summary>Display name of the target resource type.</summary>
    [StringLength(200)]
    public string? TargetResourceTypeName { get; set; }

    /// <summary>Default severity for the check type, e.g. "Critical" / "Warning" / "Informational".</summary>
    [StringLength(50)]
    public string? DefaultSeverity { get; set; }

    /// <summary>True for user-defined check types.</summary>
    public bool IsUserDefined { get; set; }

    /// <summary>Pass-through of the check type's CEL expressions JSON.</summary>
    [StringLength(4000)]
    public string? CelExpressionsJson { get; set; }

    /// <summary>Analysis script of the check type.</summary>
    [StringLength(4000)]
    public string? AnalysisScript { get; set; }

    /// <summary>Version counter.</summary>
    public int Version { get; set; }

    /// <summary>Catalogue default re-check cadence in seconds.</summary>
    public int DefaultIntervalSeconds { get; set; }

    /// <summary>Catalogue default warning threshold, or null.</summary>
    public double? CatalogueWarning { get; set; }

    /// <summary>Catalogue default critical threshold, or null.</summary>
    public double? CatalogueCritical { get; set; }

    /// <summary>Display unit word, e.g. "bytes" or "ms".</summary>
    [StringLength(50)]
    public string? ThresholdUnit { get; set; }

    /// <summary>Tenant-side warning threshold override, null when using the catalogue default.</summary>
    public double? WarningOverride { get; set; }

    /// <summary>Tenant-side critical threshold override, null when using the catalogue default.</summary>
    public double? CriticalOverride { get; set; }

    /// <summary>True when the check type is disabled, has a threshold override, does not trigger on
    /// change, or has a staleness limit.</summary>
    public bool HasOverride =>
        !IsEnabled
        || WarningOverride.HasValue
        || CriticalOverride.HasValue
        || !TriggerOnChange
        || MaxStalenessSeconds.HasValue;

    /// <summary>Effective warning threshold: tenant override when present, catalogue default otherwise.</summary>
    public double? EffectiveWarning => WarningOverride ?? CatalogueWarning;

    /// <summary>Effective critical threshold: tenant override when present, catalogue default otherwise.</summary>
    public double? EffectiveCritical => CriticalOverride ?? CatalogueCritical;

    /// <summary>Maximum acceptable age of the latest check result for this check and resource, in
    /// seconds, or null.</summary>
    public int? MaxStalenessSeconds { get; set; }

    /// <summary>True when the check type runs on every resource attribute change.</summary>
    public bool TriggerOnChange { get; set; } = true;
}

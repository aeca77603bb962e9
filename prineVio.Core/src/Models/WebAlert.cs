using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// UI DTO exposed by the web API. Decoupled from the EF entity so the wire
/// shape is stable. Surfaces resource + alert type FKs and joined display
/// names so the grid can filter/sort on them without an extra lookup.
/// </summary>
public class WebAlert : IEntitySummary
{
    public Guid AlertGuid { get; set; }
            
    public int ResourceId { get; set; }

    public Guid ResourceGuid { get; set; }
            
    [MaxLength(256)]
    public string? ResourceName { get; set; }

    public int AlertTypeId { get; set; }
    
    [MaxLength(200)]
    public string AlertTypeName { get; set; } = "";

    /// <summary>Denormalised at read-time from the linked Resource.</summary>
    public int ResourceTypeId { get; set; }

    [MaxLength(200)]
    public string? ResourceTypeName { get; set; }

    [MaxLength(200)]
    public string? DisplayName { get; set; }

    /// <summary>The display name, falling back to the alert type's name.</summary>
    public string Title => DisplayName ?? AlertTypeName;

    /// <summary>
    /// Whether the alert is currently firing; feeds the Firing and Cleared tallies.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>Numeric value reported by the alert itself. Null when the alert isn't carrying a number.</summary>
    public double? CurrentValue { get; set; }

    /// <summary>The firing comparison (one of <see cref="prineVio.Core.Constants.AlertOperator"/>).</summary>
    [MaxLength(10)]
    public string Operator { get; set; }

    /// <summary>CatalogueThreshold v ThresholdOverride</summary>
    public double CatalogueThreshold { get; set; }

    /// <summary>
    /// Null means no override, so EffectiveThreshold falls back to CatalogueThreshold.
    /// </summary>
    public double? ThresholdOverride { get; set; }

    /// <summary>
    /// For example, catalogue 80 with override 95 gives 95; with no override it gives 80.
    /// </summary>
    public double EffectiveThreshold => ThresholdOverride ?? CatalogueThreshold;

    [MaxLength(50)]
    public string? Severity { get; set; }

    /// <summary>Whether this per-reference alert is ignored (muted‑silent).</summary>
    public bool IsSilenced { get; set; }

    public bool IsEnabled { get; set; } = true;
    
    /// <summary>
    /// A disabled alert always reports an override, whatever its threshold. An enabled one does
    /// only when ThresholdOverride is set.
    /// </summary>
    public bool HasOverride => IsEnabled ? (ThresholdOverride is not null) : true;

    /// <summary>
    /// Null until the alert is first evaluated; TimestampUtc then uses LastUpdatedAtUtc instead.
    /// </summary>
    public DateTime? LastEvaluatedUtc { get; set; }
    
    public DateTime LastUpdatedAtUtc { get; set; }

    /// <summary>Last evaluation time, falling back to the last update.</summary>
    public DateTime TimestampUtc => LastEvaluatedUtc ?? LastUpdatedAtUtc;
    
    /// <summary>Most recent transition into Firing (drives Since A / R / Nev).</summary>
    public DateTime? LastActiveUtc { get; set; }

    /// <summary>First time this alert ever fired (firingDuration semantics across the whole log).</summary>
    public DateTime? FirstActiveUtc { get; set; }

    /// <summary>Whether this alert has ever fired, built on <see cref="FirstActiveUtc"/>.</summary>
    public bool HasEverFired => FirstActiveUtc is not null;

    /// <summary>
    /// Parameterless so serialisers can build the object and fill it through setters. Operator is
    /// left null until it is assigned.
    /// </summary>
    public WebAlert() { }
}

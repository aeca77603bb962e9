/*
 * State of one alert type on one resource, as the API returns it. It carries enabled, active and
 * silenced flags, the current value, an optional threshold override, and evaluation, activity and
 * update times. Only ResourceGuid is required; ResourceId and ResourceName may be null.
 */
namespace prineVio.Contracts;

public class ApiAlertDto
{
    public Guid AlertGuid { get; set; }
    public int AlertTypeId { get; set; }
    public Guid ResourceGuid { get; set; }
    public int? ResourceId { get; set; }
    public string? ResourceName { get; set; }
    public int ResourceTypeId { get; set; }
    public bool IsActive { get; set; }
    public bool IsEnabled { get; set; }
    public double? CurrentValue { get; set; }
    public double? ThresholdOverride { get; set; }
    public DateTime? LastEvaluatedUtc { get; set; }
    public DateTime? LastActiveUtc { get; set; }
    public DateTime LastUpdatedAtUtc { get; set; }
    public DateTime? FirstActiveUtc { get; set; }
    public bool IsSilenced { get; set; }
}

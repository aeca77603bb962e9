/*
 * Per-check settings, optionally for one resource: an enabled flag, optional warning and critical
 * overrides, a trigger-on-change flag and an optional staleness limit in seconds.
 */
namespace prineVio.Contracts;

public class ApiCheckOverrideDto
{
    public int CheckTypeId { get; set; }
    public Guid? ResourceGuid { get; set; }
    public bool IsEnabled { get; set; }
    public double? WarningOverride { get; set; }
    public double? CriticalOverride { get; set; }
    public bool TriggerOnChange { get; set; }
    public int? MaxStalenessSeconds { get; set; }
}

/*
 * Enabled flag, optional threshold override and last evaluation time of one alert type.
 */
namespace prineVio.Contracts;

public class ApiAlertOverrideDto
{
    public int AlertTypeId { get; set; }
    public bool IsEnabled { get; set; }
    public double? ThresholdOverride { get; set; }
    public DateTime? LastEvaluatedUtc { get; set; }
}

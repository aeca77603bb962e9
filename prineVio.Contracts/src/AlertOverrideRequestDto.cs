/*
 * Sets the enabled flag and an optional threshold override of an alert type, with an optional
 * resource.
 */
namespace prineVio.Contracts;

public class AlertOverrideRequestDto
{
    public int AlertTypeId { get; set; }
    public Guid? ResourceGuid { get; set; }
    public bool IsEnabled { get; set; }
    public double? ThresholdOverride { get; set; }
}

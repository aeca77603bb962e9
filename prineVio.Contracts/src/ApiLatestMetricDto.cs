/*
 * The latest value of one metric type on a resource, held as a double.
 */
namespace prineVio.Contracts;

public class ApiLatestMetricDto
{
    public Guid ResourceGuid { get; set; }
    public int MetricTypeId { get; set; }
    public double Value { get; set; }
}

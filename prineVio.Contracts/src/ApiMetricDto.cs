/*
 * One timestamped metric value of a resource, held as a decimal.
 */
namespace prineVio.Contracts;

public class ApiMetricDto
{
    public Guid ResourceGuid { get; set; }
    public int MetricTypeId { get; set; }
    public DateTime TimestampUtc { get; set; }
    public decimal Value { get; set; }
}

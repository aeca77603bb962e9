/*
 * Carries one metric type id from a resource's metric-series listing.
 */
namespace prineVio.Contracts;

public class ApiMetricSeriesDto
{
    public int MetricTypeId { get; set; }
}

/*
 * Summarises a resource's facets: counts of attributes, events and mappings, flags for metrics,
 * logs and executions, and failed executions.
 */
namespace prineVio.Contracts;

public class ApiResourceFacetSummaryDto
{
    public int AttributeCount { get; set; }
    public int EventCount { get; set; }
    public int MappingCount { get; set; }
    public bool HasMetrics { get; set; }
    public bool HasLogs { get; set; }
    public bool HasExecutions { get; set; }
    public int FailedExecutionCount { get; set; }
}

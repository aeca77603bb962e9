namespace prineVio.Core.Models;

/// <summary>
/// Read model that backs the resource tree and master-profile presence markers.
/// </summary>
/// <remarks>
/// This summary holds only aggregate facet data that can be queried without
/// materializing full resource or metric graphs.
/// </remarks>
public record ResourceFacetSummary
{
    /// <summary>Number of attribute values attached to the resource.</summary>
    public int AttributeCount { get; init; }

    /// <summary>Number of resource events attached to the resource.</summary>
    public int EventCount { get; init; }

    /// <summary>Number of resource mappings from or to the resource.</summary>
    public int MappingCount { get; init; }

    /// <summary>Whether at least one metric series exists for the resource.</summary>
    public bool HasMetrics { get; init; }

    /// <summary>Whether at least one log exists for the resource.</summary>
    public bool HasLogs { get; init; }

    /// <summary>Whether at least one execution exists for the resource.</summary>
    public bool HasExecutions { get; init; }

    /// <summary>Number of failed executions for the resource.</summary>
    public int FailedExecutionCount { get; init; }
}

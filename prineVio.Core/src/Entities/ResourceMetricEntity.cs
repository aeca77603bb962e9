/*
 * Holds one measured value for a resource, with its metric type as a category and sub-id pair plus
 * optional unit, range and warning and critical thresholds; MetricDataPointEntity is a bare
 * timestamp and value pair that does not derive from EntityBase.
 */
using prineVio.Core.Enums;
using prineVio.Core.Types;

namespace prineVio.Core.Entities;

public class ResourceMetricEntity : EntityBase
{
    public long ResourceId { get; set; }

    public int MetricTypeCategory { get; set; }
    public int MetricTypeSubId { get; set; }

    public decimal MetricValue { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string? CollectionMethod { get; set; }
    public int? CollectionDurationMs { get; set; }
    
    public string? OTelMetricName { get; set; }
    public string? DisplayName { get; set; }
    public string? Unit { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public decimal? ThresholdWarning { get; set; }
    public decimal? ThresholdCritical { get; set; }
    
    public (int Category, int SubId) MetricType => (MetricTypeCategory, MetricTypeSubId);
}

public class MetricDataPointEntity
{
    public DateTime Timestamp { get; set; }
    public decimal Value { get; set; }
}

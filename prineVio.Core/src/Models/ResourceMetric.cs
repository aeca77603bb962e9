using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// Represents a metric from a monitored resource
/// </summary>
public class ResourceMetric
{
    /// <summary>
    /// Metric name (e.g., "cpu_usage", "memory_usage")
    /// </summary>
    [StringLength(300)]
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Human-readable display name
    /// </summary>
    [StringLength(200)]
    public string DisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Current metric value
    /// </summary>
    public double Value { get; set; }
    
    /// <summary>
    /// Metric unit (%, bytes, requests/sec, etc.)
    /// </summary>
    [StringLength(50)]
    public string Unit { get; set; } = string.Empty;
    
    /// <summary>
    /// Metric description
    /// </summary>
    [StringLength(2000)]
    public string? Description { get; set; }
    
    /// <summary>
    /// Timestamp of the metric reading
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Minimum allowed value
    /// </summary>
    public double? MinValue { get; set; }
    
    /// <summary>
    /// Maximum allowed value
    /// </summary>
    public double? MaxValue { get; set; }
    
    /// <summary>
    /// Warning threshold value
    /// </summary>
    public double? ThresholdWarning { get; set; }
    
    /// <summary>
    /// Critical threshold value
    /// </summary>
    public double? ThresholdCritical { get; set; }
    
    /// <summary>
    /// Historical metric values
    /// </summary>
    public List<MetricDataPoint> History { get; set; } = new();
}

/// <summary>
/// Represents a historical metric data point
/// </summary>
public class MetricDataPoint
{
    /// <summary>
    /// Data point timestamp
    /// </summary>
    public DateTime Timestamp { get; set; }
    
    /// <summary>
    /// Metric value at this time
    /// </summary>
    public double Value { get; set; }
    
    /// <summary>
    /// Minimum value (for aggregated time series)
    /// </summary>
    public double? Min { get; set; }
    
    /// <summary>
    /// Maximum value (for aggregated time series)
    /// </summary>
    public double? Max { get; set; }
    
    /// <summary>
    /// Average value (for aggregated time series)
    /// </summary>
    public double? Avg { get; set; }
}

/*
 * Plain data models for monitoring: alerts with severity, state and acknowledgement details,
 * single metric samples, metric time series, and query criteria for fetching metrics. The classes
 * hold no logic and do not reference each other, apart from the series holding MetricDataPoint
 * entries. Validation comes only from DataAnnotations attributes on a few name and id fields.
 */
namespace prineVio.Data.Models
{
    using System.ComponentModel.DataAnnotations;
    using prineVio.Core.Models;

    /// <summary>
    /// All members are independent auto-properties, so nothing here keeps State consistent with
    /// AcknowledgedAt, ResolvedAt or AcknowledgedBy; whoever sets them must keep them in step.
    /// </summary>
    public class MonitoringAlert
    {
        /// <summary>
        /// With default DataAnnotations settings, Required rejects empty strings, so the empty
        /// default fails validation until a real value is set.
        /// </summary>
        [Required]
        public string Id { get; set; } = string.Empty;

        [Required]
        public string Title { get; set; } = string.Empty;

        public string? Description { get; set; }

        public MonitoringAlertSeverity Severity { get; set; }

        public MonitoringAlertState State { get; set; }

        public string? EntityId { get; set; }

        public string? EntityName { get; set; }

        public string? MetricName { get; set; }

        public double? MetricValue { get; set; }

        public double? Threshold { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? AcknowledgedAt { get; set; }

        public DateTime? ResolvedAt { get; set; }

        public string? AcknowledgedBy { get; set; }

        /// <summary>
        /// Starts as an empty dictionary so callers can add tags without a null check.
        /// </summary>
        public Dictionary<string, string> Tags { get; set; } = new();

        public string? Url { get; set; }
    }

    /// <summary>
    /// One metric sample: a single Value at a Timestamp, with an optional alternate OTelName beside
    /// the required Name.
    /// </summary>
    public class MonitoringMetric
    {
        [Required]
        public string Name { get; set; } = string.Empty;

        public string? OTelName { get; set; }

        public string? Description { get; set; }

        public string? Unit { get; set; }

        public string? EntityId { get; set; }

        public double Value { get; set; }

        public DateTime Timestamp { get; set; }

        public Dictionary<string, string> Dimensions { get; set; } = new();
    }

    /// <summary>
    /// Carries the same descriptive fields as MonitoringMetric, but holds a list of data points
    /// instead of one value and timestamp.
    /// </summary>
    public class MonitoringMetricSeries
    {
        [Required]
        public string Name { get; set; } = string.Empty;

        public string? OTelName { get; set; }

        public string? Description { get; set; }

        public string? Unit { get; set; }

        public string? EntityId { get; set; }

        public List<MetricDataPoint> DataPoints { get; set; } = new();

        public Dictionary<string, string> Dimensions { get; set; } = new();
    }

    /// <summary>
    /// Every criterion is nullable and carries no validation attribute.
    /// </summary>
    public class MonitoringMetricQuery
    {
        public string? EntityId { get; set; }

        public List<string>? MetricNames { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public TimeSpan? Granularity { get; set; }

        public int? MaxDataPoints { get; set; }

        public Dictionary<string, string>? Filters { get; set; }
    }
}

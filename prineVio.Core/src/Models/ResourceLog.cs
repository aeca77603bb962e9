using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// Represents a log entry from a monitored resource
/// </summary>
public class ResourceLog
{
    /// <summary>
    /// Unique log identifier
    /// </summary>
    [StringLength(100)]
    public string Id { get; set; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// Log timestamp (UTC)
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Log severity level.
    /// </summary>
    public OTelLogLevel SeverityNumber { get; set; } = OTelLogLevel.Information;

    /// <summary>
    /// Convenience accessor: severity as uppercase string.
    /// </summary>
    public string SeverityText => SeverityNumber.ToString().ToUpperInvariant();
    
    /// <summary>
    /// Log message
    /// </summary>
    [StringLength(4000)]
    public string Body { get; set; } = string.Empty;
    
    /// <summary>
    /// Additional log attributes
    /// </summary>
    public Dictionary<string, object> Attributes { get; set; } = new();

    /// <summary>
    /// Trace ID for correlating this log with a trace (32-char hex, no dashes).
    /// </summary>
    [StringLength(64)]
    public string? TraceId { get; set; }

    /// <summary>
    /// Span ID for correlating this log with a specific span (16-char hex).
    /// </summary>
    [StringLength(32)]
    public string? SpanId { get; set; }

    /// <summary>
    /// W3C trace flags byte. Bit 0 of 0x01 means the span was sampled.
    /// </summary>
    public byte TraceFlags { get; set; }

    /// <summary>
    /// OTel InstrumentationScope name (e.g. "Microsoft.AspNetCore").
    /// </summary>
    [StringLength(200)]
    public string? InstrumentationScopeName { get; set; }

    /// <summary>
    /// OTel InstrumentationScope version string.
    /// </summary>
    [StringLength(50)]
    public string? InstrumentationScopeVersion { get; set; }

    /// <summary>
    /// Exception type from OTel semantic convention (exception.type).
    /// </summary>
    [StringLength(200)]
    public string? ExceptionType { get; set; }

    /// <summary>
    /// Exception message from OTel semantic convention (exception.message).
    /// </summary>
    [StringLength(1000)]
    public string? ExceptionMessage { get; set; }

    /// <summary>
    /// Exception stacktrace from OTel semantic convention (exception.stacktrace).
    /// </summary>
    [StringLength(4000)]
    public string? ExceptionStacktrace { get; set; }

    /// <summary>
    /// True when the exception escaped the current scope without being handled
    /// (exception.escaped).
    /// </summary>
    public bool? ExceptionEscaped { get; set; }

    /// <summary>
    /// Computed convenience: true when an exception is present on this log.
    /// </summary>
    public bool HasException =>
        !string.IsNullOrEmpty(ExceptionType);

    /// <summary>
    /// Computed convenience: true when the log is correlated to a trace.
    /// </summary>
    public bool HasTraceContext =>
        !string.IsNullOrEmpty(TraceId);

    /// <summary>
    /// Builds an OTel-compatible exception attributes dictionary from the
    /// first-class exception fields. Use this when writing a log to the
    /// Attributes column so the UI can read exception details via the
    /// standard OTel semantic convention keys.
    /// </summary>
    public Dictionary<string, object> GetExceptionAttributes()
    {
        // Only fields that hold a value become keys, so an empty or null field leaves its key out
        // instead of writing an empty string; a log without an exception yields an empty
        // dictionary.
        var attrs = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(ExceptionType)) attrs["exception.type"] = ExceptionType;
        if (!string.IsNullOrEmpty(ExceptionMessage)) attrs["exception.message"] = ExceptionMessage;
        if (!string.IsNullOrEmpty(ExceptionStacktrace)) attrs["exception.stacktrace"] = ExceptionStacktrace;
        // Escaped is a nullable bool, so an unknown state leaves the key absent, while an explicit
        // false is still written.
        if (ExceptionEscaped.HasValue) attrs["exception.escaped"] = ExceptionEscaped.Value;
        return attrs;
    }

    /// <summary>
    /// Additional log OTel resource attributes (host.*, os.*, process.runtime.*, etc.)
    /// </summary>
    public Dictionary<string, object> ResourceAttributes { get; set; } = new();
}

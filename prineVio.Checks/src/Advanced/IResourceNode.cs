using System;
using System.Collections.Generic;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Read-only view of a resource node in the hierarchical resource tree
/// (server → database → table → index) that the advanced checks walk.
/// </summary>
public interface IResourceNode
{
    int ResourceId { get; }
    string Name { get; }

    /// <summary>Namespaced resource type identifier, e.g. <c>db.mssql.database.table.index</c>.</summary>
    string ResourceTypeName { get; }

    string FullPath { get; }

    /// <summary>
    /// Null at the root of the tree. The inherited-setting lookups stop at this null.
    /// </summary>
    IResourceNode? Parent { get; }
    IReadOnlyList<IResourceNode> Children { get; }

    /// <summary>
    /// Latest collected value for an attribute type. Attribute types are namespaced under the
    /// module that collected them, e.g. <c>db.mssql.database.owner_name</c>.
    /// </summary>
    string? GetAttribute(string attributeType);
    /// <summary>
    /// This returns every collected value for an attribute type, while GetAttribute returns only
    /// the latest one.
    /// </summary>
    IReadOnlyList<string> GetAttributeValues(string attributeType);

    /// <summary>
    /// Log records for this resource node; empty unless the implementation provides them.
    /// </summary>
    IReadOnlyList<ResourceLogRecord> Logs => [];

    /// <summary>
    /// Most recent value of a metric on this resource only, or <c>null</c> if
    /// nothing was ever collected for it.
    /// </summary>
    double? GetLatestMetric(string metricTypeName) => null;

    /// <summary>
    /// Window-applied stats (see <see cref="MetricWindowStats"/>) of a metric on this
    /// resource only. <c>null</c> when nothing was collected.
    /// </summary>
    MetricWindowStats? GetMetricWindow(string metricTypeName) => null;

    /// <summary>
    /// Earliest raw sample timestamp of a metric across this resource's own entries only.
    /// </summary>
    public DateTime? GetMetricFirstSampleUtc(string metricTypeName) => null;
}

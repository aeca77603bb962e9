/*
 * Names fixed (MetricClass, MetricType) pairs, grouped by class number, that identify rows of the
 * MetricType table. MetricType numbers repeat across classes, so only the whole pair identifies a
 * metric: CpuPercent (1, 1), RequestCount (4, 1) and ApiRequests (5, 1) differ only in their
 * class.
 */
namespace prineVio.Core.Types;

/// <summary>
/// Well-known (MetricClass, MetricType) pairs for the MetricType table.
/// </summary>
public static class MetricTypeIds
{
    // Class 1 — OS Host
    public static readonly (int MetricClass, int MetricType) CpuPercent       = (1, 1);
    /// <summary>
    /// The fields are static readonly rather than const because C# does not allow const tuples; as
    /// value tuples they compare by value with ==.
    /// </summary>
    public static readonly (int MetricClass, int MetricType) AvailMemMB       = (1, 2);
    public static readonly (int MetricClass, int MetricType) MemPercent       = (1, 3);
    public static readonly (int MetricClass, int MetricType) DiskFreeGB       = (1, 4);
    public static readonly (int MetricClass, int MetricType) DiskFreePercent  = (1, 5);

    // Class 2 — Database
    public static readonly (int MetricClass, int MetricType) PageLifeExpectancy  = (2, 200);
    /// <summary>
    /// Database metric types are numbered from 200 upward, not from 1 like the other classes, so
    /// BatchRequestsPerSec is (2, 201).
    /// </summary>
    public static readonly (int MetricClass, int MetricType) BatchRequestsPerSec = (2, 201);
    public static readonly (int MetricClass, int MetricType) UserConnections     = (2, 202);
    public static readonly (int MetricClass, int MetricType) DtuUsage            = (2, 203);
    public static readonly (int MetricClass, int MetricType) StorageUsage        = (2, 204);
    public static readonly (int MetricClass, int MetricType) ActiveConnections   = (2, 205);
    public static readonly (int MetricClass, int MetricType) Deadlocks           = (2, 206);

    // Class 4 — Azure
    public static readonly (int MetricClass, int MetricType) RequestCount    = (4, 1);
    /// <summary>
    /// Element names are not part of tuple equality, so a pair built elsewhere as (4, 2) equals
    /// ResponseTimeMs.
    /// </summary>
    public static readonly (int MetricClass, int MetricType) ResponseTimeMs  = (4, 2);
    public static readonly (int MetricClass, int MetricType) ErrorCount      = (4, 3);
    public static readonly (int MetricClass, int MetricType) Availability    = (4, 4);

    // Class 5 — Azure Monitoring
    public static readonly (int MetricClass, int MetricType) ApiRequests      = (5, 1);
    public static readonly (int MetricClass, int MetricType) ApiLatencyMs     = (5, 2);
    public static readonly (int MetricClass, int MetricType) DataIngestionGB  = (5, 3);
    public static readonly (int MetricClass, int MetricType) QueryCount       = (5, 4);
    public static readonly (int MetricClass, int MetricType) UsedCapacityGB   = (5, 5);
    public static readonly (int MetricClass, int MetricType) Transactions     = (5, 6);
    public static readonly (int MetricClass, int MetricType) ExceptionCount   = (5, 7);
}

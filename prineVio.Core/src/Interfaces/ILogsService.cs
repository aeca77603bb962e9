/*
 * Reads logs either for one resource or through a query whose resource is optional. Both filter by
 * minimum severity number and time range.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

public interface ILogsService
{
    Task<List<ResourceLog>?> GetLogsForResourceAsync(
        Guid resourceGuid,
        int? minSeverityNumber = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 1000,
        CancellationToken ct = default);

    /// <summary>
    /// Like the per-resource read, it caps at 1000 rows by default. Only this read takes
    /// throwOnFailure.
    /// </summary>
    Task<List<LogRow>?> QueryLogsAsync(
        Guid? resourceGuid = null,
        int? minSeverityNumber = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 1000,
        CancellationToken ct = default,
        bool throwOnFailure = false);
}

/*
 * Lists the resources of one type that can be compared, and compares a chosen list of them by
 * GUID.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

public interface ICompareService
{
    Task<List<Resource>> GetComparableResourcesAsync(
        int resourceTypeId,
        CancellationToken ct = default);

    /// <summary>
    /// differencesOnly defaults to true, so callers must pass false explicitly to get matching rows
    /// as well.
    /// </summary>
    Task<WebComparisonResult?> CompareResourcesAsync(
        IReadOnlyList<Guid> resourceGuids,
        bool differencesOnly = true,
        CancellationToken ct = default);
}

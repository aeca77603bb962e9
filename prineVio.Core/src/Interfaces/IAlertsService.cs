using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Alert reads for the Alerts pages; overrides are keyed by alert type and resource.
/// </summary>
public interface IAlertsService
{
    /// <summary>
    /// Returns a list rather than null, so an empty list is the normal empty answer.
    /// </summary>
    Task<List<WebAlert>> GetAlertsAsync(CancellationToken ct = default);

    /// <summary>
    /// Merges alert type catalogue with per-resource overrides from GetAlerts.
    /// Refresh after SetOverride / RemoveOverride via Alerts/This page.
    /// </summary>
    Task<List<WebAlert>> GetCatalogueWithOverridesAsync(CancellationToken ct = default);

    /// <summary>
    /// A null scope means the whole tenant; sinceUtc bounds the window that firing and cleared
    /// states are judged over.
    /// </summary>
    Task<PagedList<WebAlert>> GetAlertsByStateAsync(
        AlertStateFilter state,
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        DateTime? sinceUtc = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same scope and window arguments as GetAlertsByStateAsync, so passing matching
    /// values makes the counts agree with the list.
    /// </summary>
    Task<AlertStateCounts> GetStateCountsAsync(
        IReadOnlyCollection<int>? resourceScopeIds = null,
        bool expandDescendants = false,
        DateTime? sinceUtc = null,
        CancellationToken ct = default);

    /// <summary>
    /// With throwOnFailure false a failed call and a missing alert both return null.
    /// </summary>
    Task<WebAlert?> GetAlertAsync(
        Guid alertGuid,
        CancellationToken ct = default,
        bool throwOnFailure = false);

    /// <summary>
    /// The type catalogue without per-resource overrides; GetCatalogueWithOverridesAsync gives the
    /// merged view.
    /// </summary>
    Task<List<WebAlertType>> GetAlertTypesAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates or updates a per-resource override for an alert type.
    /// </summary>
    Task<bool> SetOverrideAsync(
        int alertTypeId,
        Guid? resourceGuid,
        bool isEnabled,
        double? thresholdOverride,
        CancellationToken ct = default);

    /// <summary>
    /// Removes a per-resource override. Returns inherited default isEnabled for the catalogue,
    /// or null when there was no override to remove (treat as not-found).
    /// </summary>
    Task<bool?> RemoveOverrideAsync(
        int alertTypeId,
        Guid? resourceGuid,
        CancellationToken ct = default);
}

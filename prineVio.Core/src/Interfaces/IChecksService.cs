using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Check catalogue, results, overrides and naming policy; the override methods mirror
/// IAlertsService but also carry warning and critical thresholds.
/// </summary>
public interface IChecksService
{
    // ----- POC: on-demand evaluation (existing) -----

    Task<CheckEvaluationWithDependenciesResponseDto?> RunCheckAsync(
        Guid resourceGuid,
        int checkTypeId,
        CancellationToken ct = default);

    // ----- Catalogue -----

    Task<List<WebCheckType>> GetAllCheckTypesAsync(CancellationToken ct = default);

    /// <summary>
    /// Null when no check type has that id.
    /// </summary>
    Task<WebCheckType?> GetCheckTypeAsync(int checkTypeId, CancellationToken ct = default);

    /// <summary>
    /// Latest persisted result per (resource, check_type), tenant-wide. Backed by
    /// the ListCheckResultSummaries RPC and cached through <see cref="ICheckReadService"/>.
    /// </summary>
    Task<List<CheckResultSummary>> GetCheckResultSummariesAsync(
        string? tenantCacheKey = null,
        bool forceRefresh = false,
        IReadOnlyCollection<int>? resourceIds = null,
        CancellationToken ct = default);

    /// <summary>Per-resource evaluation watermarks for the narrow-poll bridge.</summary>
    Task<CheckWatermarks> GetWatermarksAsync(
        string? tenantCacheKey = null,
        bool forceRefresh = false,
        CancellationToken ct = default);

    // ----- P7 cut 1a — user-defined check types (Admin screens) -----

    /// <summary>
    /// Creates a new user-defined check type or updates an existing one.
    /// Returns the persisted check_type_id. Acceptance §4 says the user-defined
    /// row is editable; the proto contract is intentionally loose at cut 1a
    /// (C# server enforces NULLs on the rpc-only fields).
    /// </summary>
    Task<int> SaveUserCheckTypeAsync(object checkType, CancellationToken ct = default);

    // ----- P7 cut 1c — tenant overrides -----

    /// <summary>
    /// Upserts a tenant override on (tenant, check_type[, resource]).
    /// Pass a resourceGuid for a per-resource override; omit for tenant-wide.
    /// </summary>
    Task<bool> SetOverrideAsync(
        int checkTypeId,
        bool isEnabled,
        double? warningOverride,
        double? criticalOverride,
        bool triggerOnChange,
        int? maxStalenessSeconds,
        Guid? resourceGuid = null,
        CancellationToken ct = default);

    /// <summary>
    /// Removes a tenant override on (tenant, check_type[, resource]).
    /// Returns null when there was no override to remove (treat as not-found).
    /// </summary>
    Task<bool?> RemoveOverrideAsync(
        int checkTypeId,
        Guid? resourceGuid = null,
        CancellationToken ct = default);

    // ----- P7 cut 2 — resource-level read/write -----

    /// <summary>
    /// All check overrides (tenant-wide and per-resource) for a resource.
    /// Used by the Resource > Check Overrides tab.
    /// </summary>
    Task<List<WebCheckOverride>> GetResourceOverridesAsync(Guid resourceGuid, CancellationToken ct = default);

    // ----- Index naming policy (tenant preference) -----

    /// <summary>Fetch the current index naming policy with pre-formatted preview labels.</summary>
    Task<ApiIndexNamingPolicyDto> GetIndexNamingPolicyAsync(CancellationToken ct = default);

    /// <summary>Persist the index naming policy. Returns the canonical policy string on success.</summary>
    Task<string> SetIndexNamingPolicyAsync(ApiIndexNamingPolicyDto policy, CancellationToken ct = default);

    /// <summary>Generate example names client-side without a server round-trip.</summary>
    Task<ApiIndexNamingPreviewDto> PreviewIndexNamingPolicyAsync(ApiIndexNamingPolicyDto policy, CancellationToken ct = default);
}

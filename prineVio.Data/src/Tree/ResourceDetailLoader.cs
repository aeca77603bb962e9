using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// Hydrates detail-pane tabs on a node's <see cref="Resource"/> property
/// bag the first time they're clicked. Each tab has a corresponding Has-
/// <c>bool</c> flag on Resource (<see cref="Resource.AttributesLoaded"/>,
/// <see cref="Resource.EventsLoaded"/>, etc.) that the loader sets true after
/// a successful fetch. Subsequent tab clicks short-circuit through the
/// flag, so the user pays the round-trip cost once per tab, not once per
/// click.
/// </summary>
public static class ResourceDetailLoader
{
    /// <summary>Cap on <c>GetEventsForResourceAsync</c>.</summary>
    public const int EventsTabLimit = 200;

    /// <summary>Time window for metrics — the last 24 hours.</summary>
    private static readonly TimeSpan MetricsWindow = TimeSpan.FromHours(24);

    /// <summary>Default bucket size (5-minute rollup).</summary>
    private const int MetricsBucketSeconds = 300;

    /// <summary>
    /// Cap on the per-resource type fallback when neither curated metric
    /// type set yields any rows.
    /// </summary>
    private const int UncuratedFallbackMetricLimit = 12;

    /// <summary>
    /// Crawled-truths cards row for the node's store Guid.
    /// No-op when the resource isn't store-backed yet.
    /// </summary>
    public static async Task LoadFacetSummaryAsync(
        Resource resource,
        IEstateService estate,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(estate);

        // There is no loaded flag here, so every call fetches again and replaces FacetSummary. A
        // resource that is not store-backed, or has no Guid yet, keeps whatever summary it already
        // had.
        if (!resource.IsStoreResource || !resource.ResourceGuid.HasValue) return;
        var guid = resource.ResourceGuid.Value;

        resource.FacetSummary = await estate.GetFacetSummaryAsync(guid, ct);
    }

    /// <summary>
    /// Attributes tab — at-discovery properties of the resource.
    /// </summary>
    public static async Task EnsureAttributesAsync(
        Resource resource,
        IEstateService estate,
        CancellationToken ct = default)
    {
        // Both the loaded flag and a missing Guid short-circuit. A resource without a Guid is
        // never marked loaded, so it is checked again on every click.
        if (resource.AttributesLoaded || !resource.ResourceGuid.HasValue) return;
        resource.StoreAttributes = await estate.GetResourceAttributesAsync(resource.ResourceGuid.Value, ct);
        resource.AttributesLoaded = true;
    }

    /// <summary>
    /// Events tab — event records for the resource, capped at
    /// <see cref="EventsTabLimit"/>. Counts open events and stamps
    /// <see cref="Resource.OpenEventCount"/>.
    /// </summary>
    public static async Task EnsureEventsAsync(
        Resource resource,
        IEstateService estate,
        CancellationToken ct = default)
    {
        if (resource.EventsLoaded || !resource.ResourceGuid.HasValue) return;
        resource.Events = await estate.GetEventsForResourceAsync(
            resource.ResourceGuid.Value, limit: EventsTabLimit, ct: ct);
        // Only the at most EventsTabLimit (200) returned rows are counted, so OpenEventCount
        // reflects that capped list rather than every event the store holds.
        resource.OpenEventCount = resource.Events.Count(e => e.IsOpen);
        // The flag is set only after the fetch and count succeed. If the fetch throws or is
        // cancelled, the flag stays false and the next tab click retries.
        resource.EventsLoaded = true;
    }

    /// <summary>
    /// Metrics tab — store-backed time-series for the last 24 h in 5-minute
    /// buckets. Uses <see cref="ReferenceDataCache.GetMetricTypesForResourceType"/>
    /// to translate the tree node's <c>ResourceTypeId</c> into a metric-type
    /// id filter.
    /// </summary>
    public static async Task EnsureMetricsAsync(
        Resource resource,
        IMetricsService metrics,
        ReferenceDataCache refCache,
        CancellationToken ct = default)
    {
        if (resource.MetricsLoaded || !resource.ResourceGuid.HasValue) return;
        var displayTypeIds = await GetDisplayMetricTypeIdsAsync(resource, refCache, ct);
        // The window is measured back from the moment of the call. A 24 h window in 300 s buckets
        // gives at most 288 points per metric type.
        resource.StoreMetrics = await metrics.GetMetricsForResourceAsync(
            resource.ResourceGuid.Value,
            metricTypeIds: displayTypeIds,
            from: DateTime.UtcNow - MetricsWindow,
            bucketSeconds: MetricsBucketSeconds,
            ct: ct);
        resource.MetricsLoaded = true;
    }

    /// <summary>
    /// Mappings tab — sibling stores this resource maps to.
    /// </summary>
    public static async Task EnsureMappingsAsync(
        Resource resource,
        IEstateService estate,
        CancellationToken ct = default)
    {
        if (resource.MappingsLoaded || !resource.ResourceGuid.HasValue) return;
        resource.Mappings = await estate.GetMappingsForResourceAsync(resource.ResourceGuid.Value, ct);
        resource.MappingsLoaded = true;
    }

    /// <summary>
    /// Logs tab — log records for this store Guid from the last 7 days,
    /// capped at 1 000 entries.
    /// </summary>
    public static async Task EnsureLogsAsync(
        Resource resource,
        ILogsService logs,
        CancellationToken ct = default)
    {
        if (resource.LogsLoaded || !resource.ResourceGuid.HasValue) return;
        // The 7-day start is taken from the current UTC time when the call is made.
        resource.Logs = await logs.GetLogsForResourceAsync(
            resource.ResourceGuid.Value,
            limit: 1000,
            from: DateTime.UtcNow.AddDays(-7),
            ct: ct);
        resource.LogsLoaded = true;
    }

    /// <summary>
    /// Resolves the metric-type ids the Metrics tab should fetch for the
    /// resource's type: the kind-2 set if it has any rows, otherwise the
    /// kind-3 set, otherwise the full catalog capped at
    /// <see cref="UncuratedFallbackMetricLimit"/> entries. Returns an empty
    /// collection when the resource has no type.
    /// </summary>
    private static async Task<IReadOnlyCollection<int>> GetDisplayMetricTypeIdsAsync(
        Resource resource,
        ReferenceDataCache refCache,
        CancellationToken ct)
    {
        // Ensure the reference cache is loaded.
        await refCache.EnsureLoadedAsync(ct);

        // A resource with no type gets an empty id collection, and no curated lookup is made.
        if (resource.ResourceTypeId is not { } resourceTypeId)
            return [];

        // The kind-2 set wins whenever it has any rows, even if the kind-3 set is larger. The two
        // sets are never merged.
        var curated = refCache.GetMetricTypesForResourceType(resourceTypeId, 2);
        if (curated.Count > 0)
            return [.. curated.Select(m => m.Id)];

        var diagnostics = refCache.GetMetricTypesForResourceType(resourceTypeId, 3);
        if (diagnostics.Count > 0)
            return [.. diagnostics.Select(m => m.Id)];

        // Fall back to the full catalog for the type, capped.
        var cap = refCache.GetMetricTypesForResourceType(resourceTypeId);
        // Keeps the first 12 entries in the order the cache returns them, or fewer if the type has
        // fewer.
        return [.. cap.Take(UncuratedFallbackMetricLimit).Select(m => m.Id)];
    }
}

using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Enums;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api
{
    /// <summary>
    /// <see cref="IWarningsService"/> over the REST endpoints. It reads the two
    /// attribute types warnings are computed from (component expiry, component
    /// service due) project-wide, plus resources of the warning-relevant types, and
    /// runs the shared <see cref="ExpiryWarningCalculator"/>.
    /// </summary>
    public class WarningsService : IWarningsService
    {
        // The required safety resource types. Resources of these types are always
        // evaluated, even when they carry no date attribute.
        private static readonly string[] RequiredSafetyTypeNames =
        {
            "vehicle.fuel_cell",
            "vehicle.safety.harness",
            "vehicle.safety.extinguisher",
            "vehicle.safety.seat",
            "vehicle.safety.helmet",
            "vehicle.safety.hans",
            "vehicle.safety.window_net",
            "vehicle.safety.transponder"
        };

        private readonly ApiQueryClient _client;
        private readonly ReferenceDataCache _refCache;
        private readonly IAfLogger<WarningsService> _logger;
        /// <summary>
        /// Page size for attribute reads; it is passed to the drain both as the request limit and
        /// as the full-page size.
        /// </summary>
        private const int PageSize = 1000;

        public WarningsService(ApiQueryClient client, ReferenceDataCache refCache,
            IAfLogger<WarningsService> logger)
        {
            _client = client;
            _refCache = refCache;
            _logger = logger;
        }

        public async Task<List<ExpiryWarning>> GetWarningsAsync(int dueSoonDays = 60, CancellationToken ct = default)
        {
            await _refCache.EnsureLoadedAsync(ct);

            var expiryTypeId = _refCache.GetAttributeTypeByName("vehicle.component.expiry_date")?.Id ?? 0;
            var dueTypeId = _refCache.GetAttributeTypeByName("vehicle.component.service_due_date")?.Id ?? 0;

            // Resource types the warnings are about: those carrying either date
            // attribute, plus the eight required safety types. The required types
            // are included even with no attribute, so a resource of a required type
            // without dates is still evaluated.
            var requiredTypeIds = RequiredSafetyTypeNames
                .Select(n => _refCache.GetResourceTypeByName(n)?.Id ?? 0)
                .Where(id => id > 0)
                .ToHashSet();

            // With no date attribute type and no required safety type resolved there is nothing to
            // evaluate, so no remote reads are made.
            if (expiryTypeId == 0 && dueTypeId == 0 && requiredTypeIds.Count == 0)
            {
                return new List<ExpiryWarning>();
            }

            var typeIds = new HashSet<int>(requiredTypeIds);
            // An attribute type id of 0 (name not found) is still passed here.
            foreach (var id in _refCache.GetResourceTypesForAttributeType(expiryTypeId)) typeIds.Add(id);
            foreach (var id in _refCache.GetResourceTypesForAttributeType(dueTypeId)) typeIds.Add(id);

            // Reached when the required types did not resolve and no resource type carries either
            // date attribute.
            if (typeIds.Count == 0)
            {
                return new List<ExpiryWarning>();
            }

            // Attributes and resources are independent reads, so fetch them together.
            var expiryTask = LoadDatesAsync(expiryTypeId, ct);
            var serviceTask = LoadDatesAsync(dueTypeId, ct);
            var resourcesTask = LoadResourcesByTypesAsync(typeIds, ct);
            // Each date load catches its own failure and returns an empty map, so one failing date
            // type leaves the other dates and the resources usable.
            await Task.WhenAll(expiryTask, serviceTask, resourcesTask);

            var expiryByResource = expiryTask.Result;
            var serviceByResource = serviceTask.Result;
            var resources = resourcesTask.Result;

            // A dated resource guid that none of the fetched resources carries is
            // resolved individually, so its dates are not lost.
            var fetched = new HashSet<Guid>(resources.Select(r => r.ResourceGuid));
            // Guid.Empty keys are dropped here and again in the loop, so an unset guid never
            // triggers a lookup or a warning.
            var orphanGuids = expiryByResource.Keys.Concat(serviceByResource.Keys)
                .Where(g => g != Guid.Empty && !fetched.Contains(g))
                .Distinct()
                .ToList();
            if (orphanGuids.Count > 0)
            {
                resources = resources.Concat(await ResolveResourcesByGuidAsync(orphanGuids, ct)).ToList();
            }

            var now = DateTime.UtcNow;
            var warnings = new List<ExpiryWarning>();
            foreach (var r in resources)
            {
                // Orphan resolution can also return resources, so the empty-guid guard applies to
                // every row.
                if (r.ResourceGuid == Guid.Empty) continue;
                var isRequired = requiredTypeIds.Contains(r.ResourceTypeId);
                expiryByResource.TryGetValue(r.ResourceGuid, out var expiryUtc);
                serviceByResource.TryGetValue(r.ResourceGuid, out var dueUtc);
                // A resource outside the required types with neither date produces nothing; a
                // required one is evaluated even with both dates missing.
                if (!isRequired && !expiryUtc.HasValue && !dueUtc.HasValue) continue;

                warnings.AddRange(ExpiryWarningCalculator.Evaluate(
                    r.ResourceGuid,
                    r.ResourceId,
                    r.Name,
                    _refCache.GetResourceTypeName(r.ResourceTypeId),
                    expiryUtc,
                    dueUtc,
                    isRequired,
                    now,
                    dueSoonDays));
            }

            // Most urgent state first, then earliest due date; warnings with no date sort last
            // within their state via DateTime.MaxValue.
            return warnings
                .OrderByDescending(w => w.State.Urgency())
                .ThenBy(w => w.DueDateUtc ?? DateTime.MaxValue)
                .ToList();
        }

        private async Task<Dictionary<Guid, DateTime?>> LoadDatesAsync(int attributeTypeId, CancellationToken ct)
        {
            var map = new Dictionary<Guid, DateTime?>();
            // An unresolved attribute type (id 0) yields an empty map without any call.
            if (attributeTypeId <= 0) return map;

            try
            {
                var attributes = await PagedReads.DrainAsync(
                    offset => _client.GetAttributesAsync(null, attributeTypeId, null, offset, PageSize, ct),
                    PageSize);

                // Attributes without a date value are skipped; if a resource has several, the last
                // one read wins.
                foreach (var a in attributes)
                    if (a.ValueDateTimeUtc.HasValue)
                        map[a.ResourceGuid] = a.ValueDateTimeUtc;
            }
            catch (Exception ex)
            {
                // Failure is logged and recorded, and whatever was not yet mapped is lost;
                // warnings still compute from the remaining data.
                _logger.LogWarning(ex, "Failed to load attribute type {AttributeTypeId} for warnings", attributeTypeId);
                ApiCallStatus.RecordFailure("Loading warning dates failed");
            }

            return map;
        }

        /// <summary>
        /// Capped at 100,000 rows; past the ceiling only a prefix is returned and the callback logs
        /// it.
        /// </summary>
        private Task<List<ApiResourceDto>> LoadResourcesByTypesAsync(IReadOnlyCollection<int> typeIds, CancellationToken ct)
            => _client.DrainResourcesAsync(
                null,
                typeIds,
                null,
                true,
                false,
                null,
                true,
                100_000,
                () => _logger.LogWarning(
                    "Warnings resource drain hit its {Max}-row ceiling; the dates below it are a prefix.",
                    100_000),
                ct);

        // Resolved one at a time with bounded concurrency; a resource that cannot be
        // resolved is logged and skipped.
        private async Task<List<ApiResourceDto>> ResolveResourcesByGuidAsync(IReadOnlyList<Guid> guids, CancellationToken ct)
        {
            // At most eight lookups run at once.
            using var gate = new SemaphoreSlim(8);
            var results = await Task.WhenAll(guids.Select(async g =>
            {
                // Cancellation while waiting throws before the try, so Release is not called for a
                // slot never taken.
                await gate.WaitAsync(ct);
                try
                {
                    return await _client.GetResourceAsync(g, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not resolve dated resource {ResourceGuid} for warnings", g);
                    // Null results are filtered out below, so unresolved guids simply drop out of
                    // the warnings.
                    return null;
                }
                finally
                {
                    gate.Release();
                }
            }));
            return results.Where(r => r != null).ToList();
        }
    }
}

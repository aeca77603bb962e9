using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Tenant locations; reads return null on failure.
/// </summary>
public interface ILocationsService
{
    /// <summary>All LOCATION resources for the tenant; null on RPC failure; optional filters by location_type_id and location_country_code.</summary>
    Task<List<Location>?> GetAllAsync(int? locationTypeId = null, string? countryCode = null, CancellationToken ct = default);

    /// <summary>POST /v1/coll.LocationAction/CreateLocation. Returns the location's resource_guid; null on rejection.</summary>
    Task<Guid?> CreateAsync(LocationCreateRequest request, CancellationToken ct = default);
}

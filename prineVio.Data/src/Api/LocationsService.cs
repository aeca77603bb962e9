/*
 * Reads and creates locations through the API query client, mapping between the API location DTO
 * and the core Location model. Reads pass the optional type and country filters straight to the
 * client. Creation builds a new DTO from the request and turns any failure into a logged null.
 */
using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

public sealed class LocationsService : ILocationsService
{
    private readonly ApiQueryClient _client;
    private readonly IAfLogger<LocationsService> _logger;

    public LocationsService(
        ApiQueryClient client,
        IAfLogger<LocationsService> logger)
    {
        _client = client;
        _logger = logger;
    }

    public async Task<List<Location>> GetAllAsync(
        int? locationTypeId = null,
        string? countryCode = null,
        CancellationToken ct = default)
    {
        var dtos = await _client.GetLocationsAsync(
            locationTypeId,
            countryCode,
            ct);

        return dtos.Select(MapToModel).ToList();
    }

    /// <summary>
    /// A null attribute dictionary from the API becomes an empty one, so callers can enumerate
    /// Attributes without a null check.
    /// </summary>
    private static Location MapToModel(ApiLocationDto dto) => new()
    {
        LocationId = dto.LocationId,
        TenantId = dto.TenantId,
        LocationGuid = dto.LocationGuid,
        LocationTypeId = dto.LocationTypeId,
        LocationName = dto.LocationName,
        ShortName = dto.ShortName,
        CountryCode = dto.CountryCode,
        RegionCode = dto.RegionCode,
        Latitude = dto.Latitude,
        Longitude = dto.Longitude,
        Description = dto.Description,
        IsActive = dto.IsActive,
        CreatedAtUtc = dto.CreatedAtUtc,
        UpdatedAtUtc = dto.UpdatedAtUtc,
        Attributes = dto.Attributes ?? new Dictionary<int, object>()
    };

    public async Task<Guid?> CreateAsync(
        LocationCreateRequest request,
        CancellationToken ct = default)
    {
        // The null check sits outside the try, so a null request throws ArgumentNullException to
        // the caller instead of being logged and returned as null.
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // New locations are always sent as active, and ids, tenant and timestamps are left
            // unset on the DTO. Attributes that are null or empty are sent as null, because
            // null?.Count > 0 evaluates to false.
            var locationDto = new ApiLocationDto
            {
                LocationTypeId = request.LocationTypeId,
                LocationName = request.LocationName,
                ShortName = request.ShortName,
                CountryCode = request.CountryCode,
                RegionCode = request.RegionCode,
                Latitude = request.Latitude,
                Longitude = request.Longitude,
                Description = request.Description,
                IsActive = true,
                Attributes = request.Attributes?.Count > 0
                    ? request.Attributes
                    : null
            };

            return await _client.CreateLocationAsync(locationDto, ct);
        }
        catch (Exception ex)
        {
            // Every exception, including OperationCanceledException from ct, is logged with the
            // location name and returned as null. A caller sees the same null when the client
            // itself returns null.
            _logger.LogError(ex, "Failed to create location {Name}", request.LocationName);
            return null;
        }
    }
}

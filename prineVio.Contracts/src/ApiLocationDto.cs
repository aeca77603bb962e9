/*
 * A tenant's location, identified by id and guid, with a type id, a required name and optional
 * short name, country and region codes, coordinates and description. Latitude and Longitude are
 * decimal and nullable. Attributes maps integer keys to values of any type and may itself be null.
 */
namespace prineVio.Contracts;

public class ApiLocationDto
{
    public int LocationId { get; set; }
    public int TenantId { get; set; }
    public Guid LocationGuid { get; set; }
    public int LocationTypeId { get; set; }
    public string LocationName { get; set; } = "";
    public string? ShortName { get; set; }
    public string? CountryCode { get; set; }
    public string? RegionCode { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Dictionary<int, object?>? Attributes { get; set; }
}

namespace prineVio.Contracts;

/// <summary>An attribute value as the cloud API returns it: one typed value column is set.</summary>
public class ApiAttributeDto
{
    public DateTime? ObservedUtc { get; set; }
    public DateTime? LastUpdatedAtUtc { get; set; }
    public string? ValueString { get; set; }
    public int? ValueInt { get; set; }
    public long? ValueLong { get; set; }
    public decimal? ValueDecimal { get; set; }
    public bool? ValueBit { get; set; }
    public DateTime? ValueDateTimeUtc { get; set; }
    public string? ValueJson { get; set; }
}

/*
 * One attribute value of a resource, stored in whichever typed Value property is set, with its
 * source, flags and tags.
 */
namespace prineVio.Contracts;

public class ApiAttributeDto
{
    public int AttributeId { get; set; }
    public Guid ResourceGuid { get; set; }
    public int AttributeTypeId { get; set; }
    public string? ValueString { get; set; }
    public int? ValueInt { get; set; }
    public long? ValueLong { get; set; }
    public decimal? ValueDecimal { get; set; }
    public bool? ValueBit { get; set; }
    public DateTime? ValueDateTimeUtc { get; set; }
    public string? Source { get; set; }
    public bool? IsDefault { get; set; }
    public bool? IsReadOnly { get; set; }
    public bool? IsComputed { get; set; }
    public DateTime? LastUpdatedAtUtc { get; set; }
    public DateTime? ObservedUtc { get; set; }
    public string? ValueJson { get; set; }
    public Dictionary<string, string>? Tags { get; set; }
    /// <summary>
    /// Returns the first value that is not null, in the order string, int, long, decimal, bool,
    /// date. Decimals use the invariant culture and dates the round-trip "O" format. For example,
    /// ValueDecimal 1.5 with everything before it null gives "1.5", and all nulls give an empty
    /// string.
    /// </summary>
    public string CoalesceDisplayValue() => ValueString ?? ValueInt?.ToString() ?? ValueLong?.ToString() ?? ValueDecimal?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ValueBit?.ToString() ?? ValueDateTimeUtc?.ToString("O") ?? "";
}

/*
 * One log record of a resource: its timestamp and numeric severity, with optional body, source,
 * scope name and attributes kept as JSON text.
 */
namespace prineVio.Contracts;

public class ApiLogDto
{
    public Guid LogGuid { get; set; }
    public Guid ResourceGuid { get; set; }
    public int? ResourceId { get; set; }
    public string? ResourceName { get; set; }
    public DateTime TimestampUtc { get; set; }
    public int SeverityNumber { get; set; }
    public string? Body { get; set; }
    public string? Source { get; set; }
    public string? ScopeName { get; set; }
    public string? AttributesJson { get; set; }
}

using System.ComponentModel.DataAnnotations;
using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>One persisted log record, carrying the slice of fields the logs surface shows.</summary>
/// <param name="ResourceGuid">Public Guid of the producing resource.</param>
/// <param name="ResourceId">Integer Id of the producing resource.</param>
/// <param name="ResourceName">Display name of the producing resource, for the logs list.</param>
/// <param name="TimestampUtc">When the record was observed.</param>
/// <param name="SeverityNumber">Numeric severity from the source record.</param>
/// <param name="Level">Normalised level.</param>
/// <param name="Body">Free-text payload.</param>
/// <param name="Source">Producer category, e.g. Application, Service, Http.</param>
/// <param name="ScopeName">Scoped category name from the source record (the "Category").</param>
/// <param name="LogGuid">This row's own public identifier.</param>
public sealed record LogRow(
    Guid ResourceGuid,
    int ResourceId,
    [property: MaxLength(200)] string ResourceName,
    DateTime TimestampUtc,
    int SeverityNumber,
    OTelLogLevel Level,
    [property: MaxLength(4000)] string Body,
    [property: MaxLength(100)] string Source,
    [property: MaxLength(200)] string ScopeName,
    Guid LogGuid = default) : IEntitySummary
{
    /// <inheritdoc />
    public string Title => Body;

    /// <inheritdoc />
    public string Severity => Level.ToString();
}

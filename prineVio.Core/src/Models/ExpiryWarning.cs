using System.ComponentModel.DataAnnotations;
using prineVio.Core.Enums;

namespace prineVio.Core.Models;

/// <summary>
/// A warning that an asset's expiry or service-due date is approaching.
///
/// Computed, not stored: produced on demand from the resource's date fields
/// relative to a given "now". ResourceTypeName is the type name of the
/// resource's type; Kind is which date produced the warning.
/// </summary>
public sealed record ExpiryWarning(
    Guid ResourceGuid,
    int ResourceId,
    [property: MaxLength(200)] string ResourceName,
    [property: MaxLength(200)] string ResourceTypeName,
    WarningKind Kind,
    DateTime? DueDateUtc,
    WarningState State,
    int? DaysRemaining);

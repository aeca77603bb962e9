/*
 * Reports a form submission's outcome as a success flag, the resource's GUID, per-kind write
 * counts and an optional error message.
 */
using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

public sealed record FormSubmissionResult(
    bool Success,
    Guid? ResourceGuid,
    int Attributes,
    int Metrics,
    int Events,
    int Mappings,
    [property: MaxLength(1000)] string? Error)
{
    [MaxLength(200)]
    public string? CreatedResourceName { get; init; }

    /// <summary>
    /// Leaves ResourceGuid and CreatedResourceName null and every count at zero.
    /// </summary>
    public static FormSubmissionResult Fail(string error)
        => new(false, null, 0, 0, 0, 0, error);
}

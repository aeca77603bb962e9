using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>A server-computed <c>(problem, scope)</c> bucket of the triage surface: open findings sharing this occurrence key and scope, folded into a count with the metadata of its oldest instance.</summary>
/// <param name="Source">Occurrence source.</param>
/// <param name="ReferenceId">Source reference id; <see langword="null"/> when the key falls back to the event type.</param>
/// <param name="EventTypeId">Event-type id, the fallback key.</param>
/// <param name="EventTypeName">Event-type display name (also the title fallback).</param>
/// <param name="ScopeId">Scope id, verbatim (<see langword="null"/> at project level).</param>
/// <param name="ScopeName">Scope display name.</param>
/// <param name="SeverityBand">Severity band of the group.</param>
/// <param name="Count">Rows folded into the group.</param>
/// <param name="OldestOccurrenceUtc">Time of the oldest row in the group.</param>
/// <param name="RepresentativeTitle">Title of the group's oldest row (<see langword="null"/> falls back to <see cref="EventTypeName"/>).</param>
public sealed record ProblemGroupCount(
    [property: StringLength(500)] string Source,
    int? ReferenceId,
    int EventTypeId,
    [property: StringLength(200)] string EventTypeName,
    string? ScopeId,
    [property: StringLength(500)] string ScopeName,
    [property: StringLength(50)] string SeverityBand,
    int Count,
    DateTime OldestOccurrenceUtc,
    [property: StringLength(500)] string? RepresentativeTitle);

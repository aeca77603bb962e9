using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// Store-only snapshot of a single security finding.
/// </summary>
public sealed record FindingSnapshot(
    string CheckTypeKey,
    [property: StringLength(500)] string Title,
    [property: StringLength(50)] string SeverityBand,
    string? ScopeId,
    [property: StringLength(500)] string? ScopeName,
    DateTime OccurredUtc);

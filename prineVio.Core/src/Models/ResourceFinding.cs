using System;
using System.ComponentModel.DataAnnotations;
using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// Client-facing view of one open finding, for a resource drawer's Findings
/// section. A concern, so whole-record Model-1 shaped and NOT
/// the diff-apply pipeline — hence this thin display subset rather than the
/// shared <see cref="Finding"/> entity, which carries every server column.
/// Namespace-aligned to the sibling records (<see cref="ResourcePane{T}"/>,
/// <see cref="ResourceIssueCount"/>) so the desktop client's
/// <c>global using ResourceFinding = prineVio.Core.Models.ResourceFinding</c>
/// resolves.
/// </summary>
public sealed record ResourceFinding(
    string FindingId,
    [property: StringLength(500)] string Title,
    [property: StringLength(4000)] string Reason,
    [property: StringLength(500)] string Source,
    [property: StringLength(50)] string SeverityBand,
    DateTime RaisedUtc,
    FindingEvidence? Evidence = null,
    bool IsMuted = false);

using System.ComponentModel.DataAnnotations;
using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>One triage worklist bucket: every open finding of a single kind at a single scope, collapsed into one count. <c>ProblemRow</c> is the central object of the triage screen.</summary>
/// <remarks>
/// Equality is the value-equality of a <see langword="record"/> : two rows are equal iff every field is equal.
/// </remarks>
/// <param name="CheckTypeKey">The occurrence key behind this row (<c><![CDATA[<source>:<reference id>]]></c>, or <c><![CDATA[eventtype:<id>]]></c> without a reference id).</param>
/// <param name="Title">Display title.</param>
/// <param name="Status">The worklist classification (<c>Healthy</c> , <c>WorthWatching</c> , <c>FixNow</c>).</param>
/// <param name="Count">Open occurrences in the bucket.</param>
/// <param name="ScopeId">Scope id.</param>
/// <param name="ScopeName">Human-readable scope name.</param>
/// <param name="OldestOccurrenceUtc">Earliest occurrence in the bucket.</param>
/// <param name="ActionVerb">Verb for the bucket's primary action; <see langword="null"/> when the status offers no action.</param>
public sealed record ProblemRow(
    string CheckTypeKey,
    [property: StringLength(500)] string Title,
    FindingStatus Status,
    int Count,
    string? ScopeId,
    [property: StringLength(500)] string ScopeName,
    DateTime OldestOccurrenceUtc,
    [property: StringLength(40)] string? ActionVerb);

/*
 * One row of the paged problem-rows answer: a count of events and their oldest occurrence, keyed
 * by source, optional reference id, event type and scope resource, with severity and display text.
 */
namespace prineVio.Contracts;

public class ApiProblemGroupCountDto
{
    public string Source { get; set; } = "";
    public int? ReferenceId { get; set; }
    public int EventTypeId { get; set; }
    public Guid ScopeResourceGuid { get; set; }
    public string? ScopeResourceName { get; set; }
    public string Severity { get; set; } = "";
    public int Count { get; set; }
    public DateTime OldestOccurrenceUtc { get; set; }
    public string? RepresentativeTitle { get; set; }
    public string? RemediationVerb { get; set; }
}

namespace prineVio.Contracts;

/// <summary>The evidence behind a finding.</summary>
public class FindingEvidence { }

namespace prineVio.Contracts;

/// <summary>The wording of a finding's call to action.</summary>
public static class FindingStatement
{
    /// <summary>The verb a rule names, trimmed; "Review" when it names none.</summary>
    public static string ResolveVerb(string? verb) =>
        string.IsNullOrWhiteSpace(verb) ? "Review" : verb.Trim();
}

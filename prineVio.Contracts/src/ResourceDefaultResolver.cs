namespace prineVio.Contracts;

/// <summary>Finds the resource default(s) that apply to a resource from its attribute values.</summary>
public static class ResourceDefaultResolver
{
    /// <summary>The leading number of a dotted version: "15.0.2000.5" gives "15".</summary>
    public static string MajorOctet(string version)
    {
        var trimmed = version.Trim();
        var dot = trimmed.IndexOf('.');
        var major = dot >= 0 ? trimmed[..dot] : trimmed;
        var end = 0;
        while (end < major.Length && char.IsDigit(major[end])) end++;
        return end > 0 ? major[..end] : major;
    }

    /// <summary>The most specific default that applies (the one with the most match clauses), or null.</summary>
    public static ResourceDefaultDto? Resolve(
        IReadOnlyList<ResourceDefaultDto>? defaults, IReadOnlyDictionary<string, string> attributeValues)
        => Matching(defaults, attributeValues).FirstOrDefault();

    /// <summary>
    /// The names of every default that applies, most specific first: the labels a script variant
    /// may be written for. <paramref name="instanceAnchored"/> is true when the most specific one
    /// is pinned to this very instance (a clause on its server or machine name); then the wider
    /// labels do not stand in for it.
    /// </summary>
    public static List<string> ResolveCandidateLabels(
        IReadOnlyList<ResourceDefaultDto>? defaults, IReadOnlyDictionary<string, string> attributeValues,
        out bool instanceAnchored)
    {
        var matching = Matching(defaults, attributeValues).ToList();
        instanceAnchored = matching.Count > 0 && matching[0].MatchClauses.Any(c =>
            c.AttributePath.EndsWith(".servername", StringComparison.OrdinalIgnoreCase)
            || c.AttributePath.EndsWith(".machinename", StringComparison.OrdinalIgnoreCase));
        return matching.Select(d => d.ResourceDefaultName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<ResourceDefaultDto> Matching(
        IReadOnlyList<ResourceDefaultDto>? defaults, IReadOnlyDictionary<string, string> attributeValues)
        => (defaults ?? [])
            .Where(d => d.MatchClauses.Count > 0 && d.MatchClauses.All(c =>
                attributeValues.TryGetValue(c.AttributePath, out var actual)
                && string.Equals(actual?.Trim(), c.Value.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(d => d.MatchClauses.Count);
}

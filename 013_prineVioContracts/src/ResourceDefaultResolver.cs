namespace prineVio.Contracts;

/// <summary>Finds the resource default that applies to a resource from its attribute values.</summary>
public static class ResourceDefaultResolver
{
    /// <summary>The most specific default that applies (the one with the most match clauses), or null.</summary>
    public static ResourceDefaultDto? Resolve(
        IReadOnlyList<ResourceDefaultDto>? defaults, IReadOnlyDictionary<string, string> attributeValues)
        => (defaults ?? [])
            .Where(d => d.MatchClauses.Count > 0 && d.MatchClauses.All(c =>
                attributeValues.TryGetValue(c.AttributePath, out var actual)
                && string.Equals(actual?.Trim(), c.Value.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(d => d.MatchClauses.Count)
            .FirstOrDefault();
}

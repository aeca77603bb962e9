using System.Text.RegularExpressions;

namespace prineVio.Checks;

/// <summary>
/// Finds dotted references under one root that name nothing a catalogue publishes, for the
/// activation edge that cannot trust that an answer reads a full path rather than the longest
/// form a catalogue happens to hold today.
/// </summary>
public static class CelRootPaths
{
    /// <summary>
    /// The dotted references to <paramref name="root"/> in the expression that
    /// <paramref name="publishedPaths"/> publishes neither whole nor as an ancestor, in order
    /// of occurrence.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A reference is the longest dotted chain that follows the root. A legal reference is
    /// therefore one that is a published path or a true ancestor of one, counted per segment: a
    /// check that names <c>cpu</c> reads a structure that holds it. A chain followed by a call
    /// is judged without its last segment, the name of the call.
    /// </para>
    /// <para>
    /// The chain is matched as written, identifier runs only, so a reference written with a
    /// space after a dot does not name its full length.
    /// </para>
    /// </remarks>
    public static IEnumerable<string> Unresolvable(string expression, string root, IReadOnlyList<string> publishedPaths)
    {
        // An empty root would make every dotted run look like a reference.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentNullException.ThrowIfNull(publishedPaths);
        if (string.IsNullOrEmpty(expression))
        {
            return [];
        }

        return Scan(expression, root, Legal(publishedPaths));
    }

    private static HashSet<string> Legal(IReadOnlyList<string> publishedPaths)
    {
        // Every prefix of a published path is legal, so naming an ancestor such as cpu is accepted
        // when cpu.load is published.
        var legal = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in publishedPaths)
        {
            var segments = path.Split('.');
            for (int end = 1; end <= segments.Length; end++)
            {
                legal.Add(string.Join('.', segments.Take(end)));
            }
        }

        return legal;
    }

    private static IEnumerable<string> Scan(string expression, string root, HashSet<string> legal)
    {
        // The lookbehind stops the root from matching at the end of a longer identifier or a
        // member chain, so myattr.x and a.attr.x are not treated as references to attr.
        foreach (Match match in Regex.Matches(
            expression,
            $@"(?<![A-Za-z0-9_.]){Regex.Escape(root)}(?:\.[A-Za-z_][A-Za-z0-9_]*)+"))
        {
            var reference = match.Value;

            // A chain followed by a call ends in the call's name, which is no path segment.
            int after = match.Index + match.Length;
            if (after < expression.Length && expression[after] == '(')
            {
                // Example: attr.cpu.load.max( is judged as attr.cpu.load. A root followed directly
                // by a call has no dot after it, so this regex never matches it.
                int cut = reference.LastIndexOf('.');
                if (cut > 0)
                {
                    reference = reference[..cut];
                }
            }

            // The comparison is ordinal, so a reference that differs from a published path only in
            // case is reported.
            var path = reference.Length > root.Length ? reference[(root.Length + 1)..] : reference;
            if (!legal.Contains(path))
            {
                yield return reference;
            }
        }
    }
}

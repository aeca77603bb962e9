using System.Globalization;
using System.Text;

namespace prineVio.Checks;

/// <summary>
/// Re-writes a CEL expression's type-name member access into the id-keyed maps the structured
/// adapters build, so a check reads the catalogue type it names without spelling its id.
/// </summary>
/// <remarks>
/// <para>
/// <c>attr.mem.percentage</c> is invalid CEL against <c>attrById[int]</c>; it is rewritten
/// to <c>attrById[40020]</c> before evaluation. Presence is
/// <c>has(attr.mem.percentage)</c> rewritten to <c>(40020 in attrById)</c>. A host prefixes
/// host-scoped sources (<c>idName(hostId)</c>) before naming them here.
/// </para>
/// <para>
/// The matching is a longest-path match against the supplied name resolver: a check names a full
/// dotted type path as written in the catalogue, never an invented leaf id, so a reference that
/// matches no published path is a check that does not resolve and the rewriter reports it rather
/// than guessing. String literals and number literals are recognised lexically so a path inside
/// <c>'…'</c> is never rewritten.
/// </para>
/// </remarks>
public static class CelInputRewriter
{
    /// <summary>Performance metric leaves, the member names valid on <c>metricById[id]</c>.</summary>
    private static readonly HashSet<string> MetricLeaves = new(StringComparer.OrdinalIgnoreCase)
    {
        "latest", "avg", "min", "max", "sum", "count",
    };

    /// <summary>
    /// Rewrites the type-name accesses in <paramref name="expression"/>, thrown on an
    /// unresolvable name. Callers that must keep an unresolvable check reaching the engine for
    /// its Unknown owner use <see cref="TryRewrite"/>.
    /// </summary>
    public static string Rewrite(
        string expression,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName)
    {
        // The throwing form shares one scan with the try form, so a name that fails here fails
        // identically wherever the try form is used.
        if (!TryRewrite(expression, attributeIdByName, metricIdByName, out var rewritten, out var unresolvedNames))
        {
            throw new InvalidOperationException(DescribeUnresolved(unresolvedNames));
        }

        return rewritten;
    }

    /// <summary>
    /// Rewrites the type-name accesses in <paramref name="expression"/>, left byte-for-byte
    /// unchanged where nothing resolved.
    /// </summary>
    /// <param name="expression">The CEL expression, absent for no check.</param>
    /// <param name="attributeIdByName">Resolves an attribute type's display path to its type id.</param>
    /// <param name="metricIdByName">Resolves a metric type's display path to its type id.</param>
    /// <param name="rewritten">The expression with every resolvable reference rewritten; the
    /// unchanged expression when nothing resolved.</param>
    /// <param name="unresolvedNames">The dotted type paths that named nothing the resolvers
    /// know, in order of first occurrence; empty on success.</param>
    /// <returns>Whether every reference resolved. Expressions with no type-name reference to
    /// rewrite read as resolved and returned unchanged.</returns>
    public static bool TryRewrite(
        string? expression,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName,
        out string rewritten,
        out IReadOnlyList<string> unresolvedNames)
    {
        ArgumentNullException.ThrowIfNull(attributeIdByName);
        ArgumentNullException.ThrowIfNull(metricIdByName);

        // Out values are set before any early return, so a null expression yields an empty string
        // and an empty name list, never null.
        rewritten = expression ?? string.Empty;
        unresolvedNames = Array.Empty<string>();
        if (string.IsNullOrEmpty(expression))
        {
            return true;
        }

        // Nothing here to look up: no call to scan strings or numbers for.
        if (!expression.Contains("attr.", StringComparison.Ordinal)
            && !expression.Contains("metric.", StringComparison.Ordinal))
        {
            return true;
        }

        // The extra sixteen characters leave room for rewrites that come out longer than the text
        // they replace.
        var sb = new StringBuilder(expression.Length + 16);
        List<string>? unresolved = null;
        int i = 0;

        while (i < expression.Length)
        {
            char c = expression[i];

            // String literals are copied whole before any identifier is read, so a path written
            // inside quotes is never rewritten.
            if (c is '"' or '\'')
            {
                CopyStringLiteral(expression, ref i, sb);
                continue;
            }

            // Numbers are consumed as one run so that a suffix or exponent letter is never taken
            // as the start of an identifier.
            if (char.IsAsciiDigit(c))
            {
                CopyNumber(expression, ref i, sb);
                continue;
            }

            if (!IsIdentifierStart(c))
            {
                sb.Append(c);
                i++;
                continue;
            }

            int chainStart = i;
            var segments = ReadChain(expression, ref i);
            string root = segments[0];

            // Only a bare has followed by an opening parenthesis counts as the presence macro; a
            // has that is a member of something else passes through as an ordinary chain.
            if (string.Equals(root, "has", StringComparison.Ordinal)
                && segments.Count == 1
                && NextNonWhitespaceIs(expression, i, '('))
            {
                // On failure RewriteHas has moved i past what it read, so copying from chainStart
                // to i keeps the original text without gaps or repeats.
                if (RewriteHas(expression, ref i, sb, attributeIdByName, metricIdByName, ref unresolved)
                    is HasOutcome.Unresolvable or HasOutcome.NotAnInputReference)
                {
                    // Copy the chain through untouched and let the `(` flow by; the rewriter
                    // never invents an id a check did not name.
                    sb.Append(expression, chainStart, i - chainStart);
                }

                continue;
            }

            if (string.Equals(root, "attr", StringComparison.Ordinal)
                || string.Equals(root, "metric", StringComparison.Ordinal))
            {
                AppendIdForm(expression, chainStart, i, segments, sb, attributeIdByName, metricIdByName, ref unresolved);
                continue;
            }

            sb.Append(expression, chainStart, i - chainStart);
        }

        // If any name fails, the rewritten output is discarded and the caller gets the input
        // exactly as it came, not a half-rewritten expression.
        if (unresolved is { Count: > 0 })
        {
            unresolvedNames = unresolved;
            return false;
        }

        rewritten = sb.ToString();
        return true;
    }

    /// <summary>
    /// The one sentence every caller that requires resolvability reports, naming the dotted
    /// names that matched nothing. Kept here so a bootstrap failure cannot drift from the
    /// message operators read in the editor.
    /// </summary>
    public static string DescribeUnresolved(IReadOnlyList<string> unresolvedNames) =>
        "references a type name that is not in the catalogue: " + string.Join(", ", unresolvedNames ?? Array.Empty<string>());

    /// <summary>Result of rewriting a <c>has(…)</c> call.</summary>
    private enum HasOutcome
    {
        /// <summary>Rewritten to an <c>in attrById</c>/<c>in metricById</c> test.</summary>
        Rewritten,

        /// <summary>Not an input reference; the caller copies the call through unchanged.</summary>
        NotAnInputReference,

        /// <summary>An input reference that names nothing the catalogue publishes.</summary>
        Unresolvable,
    }

    private static HasOutcome RewriteHas(
        string expression,
        ref int i,
        StringBuilder sb,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName,
        ref List<string>? unresolved)
    {
        // Whitespace is allowed between has and its parenthesis, matching the check made before
        // this method is called.
        int p = SkipWhitespace(expression, i);
        if (p >= expression.Length || expression[p] != '(')
        {
            return HasOutcome.NotAnInputReference;
        }

        int q = SkipWhitespace(expression, p + 1);
        if (q >= expression.Length || !IsIdentifierStart(expression[q]))
        {
            // `has(` not followed by an identifier is not this rewriter's reference;
            // whatever it contains, the call passes through.
            return HasOutcome.NotAnInputReference;
        }

        int chainEnd = q;
        var segments = ReadChain(expression, ref chainEnd);
        string root = segments[0];
        bool isAttr = string.Equals(root, "attr", StringComparison.Ordinal);
        bool isMetric = string.Equals(root, "metric", StringComparison.Ordinal);

        if (!isAttr && !isMetric)
        {
            // `has(…)` over something else entirely; pass it through untouched.
            return HasOutcome.NotAnInputReference;
        }

        int close = SkipWhitespace(expression, chainEnd);
        string form = string.Join('.', segments);
        // Without a closing parenthesis straight after the chain the argument is more than a path;
        // i stops at the chain's end so the rest is scanned normally.
        if (close >= expression.Length || expression[close] != ')')
        {
            Record(ref unresolved, form);
            i = chainEnd;
            return HasOutcome.Unresolvable;
        }

        // Resolution goes through the resolver for the root that was written; attr names are never
        // looked up among metrics.
        var match = Resolve(segments, isAttr ? attributeIdByName : metricIdByName);
        if (match is null)
        {
            Record(ref unresolved, form);
            i = close + 1;
            return HasOutcome.Unresolvable;
        }

        var (id, leafSegments) = match.Value;
        if (isAttr)
        {
            // An attribute carries no sub-structure: its whole form is id-presence.
            if (leafSegments.Count > 0)
            {
                Record(ref unresolved, form);
                i = close + 1;
                return HasOutcome.Unresolvable;
            }

            // Example: has(attr.mem.percentage) with id 40020 becomes (40020 in attrById).
            sb.Append('(').Append(id.ToString(CultureInfo.InvariantCulture)).Append(" in attrById)");
            i = close + 1;
            return HasOutcome.Rewritten;
        }

        int n = leafSegments.Count;
        if (n == 0)
        {
            sb.Append('(').Append(id.ToString(CultureInfo.InvariantCulture)).Append(" in metricById)");
            i = close + 1;
            return HasOutcome.Rewritten;
        }

        // One known leaf keeps the has() call on the id form, for example has(metricById[7].avg),
        // so presence is still tested on the leaf.
        if (n == 1 && MetricLeaves.Contains(leafSegments[0]))
        {
            sb.Append("has(metricById[").Append(id.ToString(CultureInfo.InvariantCulture)).Append("].")
                .Append(leafSegments[0]).Append(')');
            i = close + 1;
            return HasOutcome.Rewritten;
        }

        // has() over something other than a type's metric node is not rewritable faithfully.
        Record(ref unresolved, form);
        i = close + 1;
        return HasOutcome.Unresolvable;
    }

    private static void AppendIdForm(
        string expression,
        int chainStart,
        int chainEnd,
        List<string> segments,
        StringBuilder sb,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName,
        ref List<string>? unresolved)
    {
        // A root of metric is the only other case, because the caller passes nothing but attr or
        // metric here.
        bool isAttr = string.Equals(segments[0], "attr", StringComparison.Ordinal);
        string form = string.Join('.', segments);

        // A single segment is one that ReadChain ended at the root, for example attr followed by a
        // call or an index.
        if (segments.Count == 1)
        {
            // The bare root (a method-style call, or a map read already in id form):
            // never a rewriting target, copied through unchanged.
            sb.Append(expression, chainStart, chainEnd - chainStart);
            return;
        }

        var match = Resolve(segments, isAttr ? attributeIdByName : metricIdByName);
        if (match is null)
        {
            Record(ref unresolved, form);
            sb.Append(expression, chainStart, chainEnd - chainStart);
            return;
        }

        var (id, leafSegments) = match.Value;

        // Value access on an attribute's sub-structure — or on a metric's whole node as a
        // single document chain — has no id form: there is no `attrSub[...]` route, so
        // rewriting would turn a reference that reads its value into one that reads
        // nothing but identity. Such a reference is unusable, not usable-but-wrong: it is
        // reported like any other unresolvable one, failing an editor save and a bootstrap
        // alike, and left as written if the caller records it rather than failing. Past the
        // type, only a metric leaf directly after a metric's node or a final call segment
        // is kept.
        bool isCall = chainEnd < expression.Length && expression[chainEnd] == '(';
        // The loop allows the first leaf only when it is a metric leaf, and allows any later leaf
        // only when it is the last one and a call follows. So metric.cpu.avg and
        // metric.cpu.avg.foo(...) are kept, and attr.x.y is reported.
        for (int s = 0; s < leafSegments.Count; s++)
        {
            bool isLast = s == leafSegments.Count - 1;
            bool leafAllowsChain = !isAttr && s == 0 && MetricLeaves.Contains(leafSegments[s]);
            if (!leafAllowsChain && !(isLast && isCall))
            {
                Record(ref unresolved, form);
                sb.Append(expression, chainStart, chainEnd - chainStart);
                return;
            }
        }

        // Example: metric.cpu.load.avg with cpu.load mapped to 12 becomes metricById[12].avg.
        sb.Append(isAttr ? "attrById[" : "metricById[").Append(id.ToString(CultureInfo.InvariantCulture)).Append(']');
        foreach (var leaf in leafSegments)
        {
            sb.Append('.').Append(leaf);
        }
    }

    /// <summary>
    /// Matches the longest dotted prefix of the path after the root that names a publishable
    /// type, returning its id and the leftover segments, or <see langword="null"/> when no
    /// prefix of two-plus segments names one (a bare name names no type).
    /// </summary>
    private static (int Id, List<string> LeafSegments)? Resolve(
        List<string> segments,
        Func<string, int?> idByName)
    {
        // Trying the longest prefix first means that when a.b and a.b.c are both published, the
        // deeper type wins. A take of at least one means the bare root is never looked up.
        for (int take = segments.Count - 1; take >= 1; take--)
        {
            var candidate = string.Join('.', segments.GetRange(1, take));
            if (idByName(candidate) is int id)
            {
                // Example: for segments [metric, cpu, load, avg] where cpu.load resolves, the
                // leftover is [avg].
                return (id, segments.GetRange(take + 1, segments.Count - take - 1));
            }
        }

        return null;
    }

    private static void Record(ref List<string>? unresolved, string reference)
    {
        // The list is created only on the first failure, so an expression that resolves fully
        // allocates nothing for it.
        unresolved ??= new List<string>();
        // The duplicate check ignores case, so the same name written in two casings is reported
        // once, under its first spelling.
        if (!unresolved.Contains(reference, StringComparer.OrdinalIgnoreCase))
        {
            unresolved.Add(reference);
        }
    }

    private static bool IsIdentifierStart(char c) => char.IsAsciiLetter(c) || c == '_';

    private static bool IsIdentifierPart(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Reads a dotted identifier chain starting at an identifier start, returning its
    /// segments and leaving <paramref name="i"/> after the last one.
    /// </summary>
    private static List<string> ReadChain(string expression, ref int i)
    {
        var segments = new List<string>(4);
        while (i < expression.Length)
        {
            int start = i;
            while (i < expression.Length && IsIdentifierPart(expression[i]))
            {
                i++;
            }

            if (i == start)
            {
                break;
            }

            segments.Add(expression[start..i]);

            // A trailing `.` that is not followed by another identifier belongs to the
            // host's own syntax, not to the chain.
            if (i + 1 >= expression.Length || expression[i] != '.' || !IsIdentifierStart(expression[i + 1]))
            {
                break;
            }

            i++;
        }

        return segments;
    }

    private static void CopyStringLiteral(string expression, ref int i, StringBuilder sb)
    {
        char quote = expression[i];
        sb.Append(quote);
        i++;
        while (i < expression.Length)
        {
            char c = expression[i];
            // An escaped character, the escaped quote included, is copied as a pair so that it
            // cannot end the literal. A backslash that is the last character is copied as plain
            // text.
            if (c == '\\' && i + 1 < expression.Length)
            {
                sb.Append(c).Append(expression[i + 1]);
                i += 2;
                continue;
            }

            sb.Append(c);
            i++;
            // An unterminated literal copies everything to the end of the input, so the rewriter
            // never looks for paths inside it.
            if (c == quote)
            {
                break;
            }
        }
    }

    private static void CopyNumber(string expression, ref int i, StringBuilder sb)
    {
        // Letters and dots are consumed along with digits so that 1e5, 0x1F and 2.5 are each taken
        // as a single token.
        while (i < expression.Length && (char.IsAsciiLetterOrDigit(expression[i]) || expression[i] == '.'))
        {
            sb.Append(expression[i]);
            i++;
        }
    }

    private static int SkipWhitespace(string expression, int i)
    {
        while (i < expression.Length && char.IsWhiteSpace(expression[i]))
        {
            i++;
        }

        return i;
    }

    private static bool NextNonWhitespaceIs(string expression, int i, char expected)
    {
        int p = SkipWhitespace(expression, i);
        return p < expression.Length && expression[p] == expected;
    }
}

using System.Text.RegularExpressions;
using prineVio.Contracts;

namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Threshold-style evaluation of alert types. Computes the named booleans
/// (`alert.MyGamma`, `alert["Max CPU Usage"]`) that script conditions consult.
/// </summary>
public static class AlertEvaluator
{
    // Two syntactic forms the alert property accepts:
    //   alert.MyGamma         — bare identifier
    //   alert["Name With Spaces"] — bracket form, escape hatch for non-identifier names
    // A single regex with alternation matches both; exactly one of `dotted` or `bracket`
    // is populated per match.
    private static readonly Regex _referenceRegex = new(
        @"(?<![\w.])alert(?:\.(?<dotted>[a-zA-Z0-9_]+(?:\.[a-zA-Z0-9_]+)*)|\[\s*[""'](?<bracket>[^""']+)[""']\s*\])",
        RegexOptions.Compiled);

    /// <summary>
    /// Operator comparison for >, >=, <, <=, ==, !=. Unknown operators return false
    /// (fail closed) — a typo should not silently pass an alert.
    /// </summary>
    /// <remarks>A NaN or infinite value always returns false.</remarks>
    public static bool Compare(double value, string op, double threshold)
    {
        // This check comes first because NaN != threshold is true; without it, "!=" would fire on
        // a NaN value.
        if (double.IsNaN(value) || double.IsInfinity(value)) return false;

        // A null operator also falls through to the default arm and returns false.
        return op switch
        {
            ">"  => value > threshold,
            ">=" => value >= threshold,
            "<"  => value < threshold,
            "<=" => value <= threshold,
            "==" => value == threshold,
            "!=" => value != threshold,
            _    => false,
        };
    }

    /// <summary>
    /// Walk one or more script-condition expressions and collect every distinct alert
    /// reference. Both supported forms are picked up:
    /// - `alert.MyGamma` — bare identifier.
    /// - `alert["Max CPU Usage"]` / `alert['Max CPU Usage']` — bracket form; the
    ///   escape hatch for names with spaces or other punctuation.
    ///
    /// References on other objects (`bob.alert.foo`) are excluded by a negative
    /// lookbehind on the leading `.` / word character. Dotted-suffix names
    /// (`alert.foo.bar`) are emitted as the full dotted path.
    /// </summary>
    /// <param name="expressions">Expressions to scan. Any may be null or empty.</param>
    /// <returns>Distinct set of alert type names referenced anywhere in the input strings.</returns>
    /// <remarks>Matches use the Compiled regex flag.</remarks>
    public static IReadOnlyCollection<string> ExtractReferencedNames(IEnumerable<string?> expressions)
    {
        // Case-insensitive, so alert.Foo and alert.foo count as one name. The casing seen first is
        // kept.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null sequence yields an empty set rather than throwing.
        if (expressions == null) return names;

        foreach (string? expression in expressions)
        {
            if (string.IsNullOrEmpty(expression)) continue;
            foreach (Match match in _referenceRegex.Matches(expression))
            {
                // Only one group succeeds per match. For example, alert.a.b yields "a.b", and
                // alert[ 'Max CPU Usage' ] yields "Max CPU Usage". Spaces inside the quotes are
                // kept.
                string captured = match.Groups["dotted"].Success
                    ? match.Groups["dotted"].Value
                    : match.Groups["bracket"].Value;
                if (!string.IsNullOrEmpty(captured))
                    names.Add(captured);
            }
        }
        return names;
    }

    /// <summary>
    /// Pure-data evaluation: takes a definitions list and a name→value snapshot, returns the
    /// name→bool result map. <see cref="EvaluateReferenced"/> wraps this with a registry-and-callback
    /// front door.
    /// </summary>
    /// <param name="alertTypes">Definitions to evaluate; entries with empty / null AlertTypeName are skipped, and inactive / no-input / no-value entries appear as <c>false</c> in the result rather than being omitted.</param>
    /// <param name="currentValuesByTypeName">Snapshot of each alert type's InputTypeName -> parsed numeric value, or null when no value is available.</param>
    /// <returns>Name -> result dictionary keyed on each alert type's AlertTypeName (case-insensitive).</returns>
    public static Dictionary<string, bool> Evaluate(
        IEnumerable<AlertType> alertTypes,
        IReadOnlyDictionary<string, double?> currentValuesByTypeName)
    {
        ArgumentNullException.ThrowIfNull(alertTypes);
        ArgumentNullException.ThrowIfNull(currentValuesByTypeName);

        var results = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (AlertType alertType in alertTypes)
        {
            // Null entries and nameless entries are skipped entirely. Every other entry gets a
            // result, even when inactive or without a value.
            if (alertType == null || string.IsNullOrEmpty(alertType.AlertTypeName))
                continue;

            bool fired = false;
            if (alertType.IsActive &&
                !string.IsNullOrEmpty(alertType.InputTypeName) &&
                currentValuesByTypeName.TryGetValue(alertType.InputTypeName, out double? rawValue) &&
                rawValue.HasValue)
            {
                fired = Compare(rawValue.Value, alertType.Operator, alertType.Threshold);
            }
            // If two definitions share a name, compared case-insensitively, the later one's result
            // overwrites the earlier.
            results[alertType.AlertTypeName] = fired;
        }
        return results;
    }

    /// <summary>
    /// Convenience overload that handles registry resolution + input materialisation. The
    /// valueProvider callback returns the raw value string for a given <see cref="AlertType.InputTypeName"/>;
    /// null or unparseable values are treated as "no value" → result false.
    /// </summary>
    /// <param name="referencedNames">The set of alert type names referenced by the script's condition expressions.</param>
    /// <param name="rawValueByTypeName">Callback returning the raw input value string for a given <see cref="AlertType.InputTypeName"/>, or null when no current value is available; the raw string is parsed by <see cref="ParseValue"/> before comparison.</param>
    /// <returns>Name -> bool map suitable for emitting as script globals.</returns>
    public static Dictionary<string, bool> EvaluateReferenced(
        IReadOnlyCollection<string> referencedNames,
        Func<string, string?> rawValueByTypeName)
    {
        ArgumentNullException.ThrowIfNull(referencedNames);
        ArgumentNullException.ThrowIfNull(rawValueByTypeName);

        // Resolve names → definitions, then materialise the input values.
        var definitions = new List<AlertType>();
        // Keyed case-insensitively, matching Evaluate's lookup of InputTypeName.
        var inputValues = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in referencedNames)
        {
            // Names the registry does not know are skipped here and get a false entry after
            // evaluation.
            AlertType? definition = AlertTypeRegistry.GetByName(name);
            if (definition == null) continue;
            definitions.Add(definition);
            // The callback runs at most once per input name, even when several definitions read
            // the same input. Definitions without an input name never trigger it.
            if (!string.IsNullOrEmpty(definition.InputTypeName) &&
                !inputValues.ContainsKey(definition.InputTypeName))
            {
                inputValues[definition.InputTypeName] = ParseValue(rawValueByTypeName(definition.InputTypeName));
            }
        }

        Dictionary<string, bool> evaluated = Evaluate(definitions, inputValues);

        // Names that resolved to no definition have no entry in `evaluated` — give them
        // an explicit false so script checks like `if alert["Oracle"] then` work even
        // when that alert type isn't defined locally. Skip names that are dotted-prefix
        // related to another referenced name.
        foreach (string name in referencedNames)
        {
            // For example, with {"a", "a.b", "c"} referenced and none defined, "a" and "a.b" are
            // dotted-prefix related and get no entry, while "c" becomes false.
            if (!evaluated.ContainsKey(name) && !IsDottedPrefixRelated(name, referencedNames))
                evaluated[name] = false;
        }
        return evaluated;
    }

    /// <summary>Returns true if <paramref name="name"/> is a dotted prefix or dotted extension of another name in <paramref name="names"/>. Used to suppress the synthetic-false entry on partial-path references.</summary>
    private static bool IsDottedPrefixRelated(string name, IEnumerable<string> names)
        => names.Any(other =>
            !string.Equals(other, name, StringComparison.OrdinalIgnoreCase) &&
            (other.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase) ||
             name.StartsWith(other + ".", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Parse a raw value string into the double the comparison step expects. Numbers parse
    /// directly (invariant culture); booleans coerce to 1.0 / 0.0;
    /// anything else returns null (the predicate then evaluates to false).
    /// </summary>
    /// <param name="raw">Raw input value; null or empty input returns null.</param>
    /// <returns>Parsed numeric value, or null when the input is missing or uninterpretable.</returns>
    public static double? ParseValue(string? raw)
    {
        // Null and empty input return null.
        if (string.IsNullOrEmpty(raw)) return null;

        // NumberStyles.Float excludes thousands separators, so "1,000" does not parse. The
        // invariant culture requires "." as the decimal point. Text such as "NaN", or an overflow
        // like "1e400", parses to a non-finite value and is rejected here.
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double numeric) &&
            !double.IsNaN(numeric) && !double.IsInfinity(numeric))
        {
            return numeric;
        }

        // True becomes 1.0 and false becomes 0.0, so a boolean input is tested with thresholds
        // such as "== 1".
        if (TypedAttributeValue.TryParseBool(raw, out bool b))
            return b ? 1.0 : 0.0;

        return null;
    }
}

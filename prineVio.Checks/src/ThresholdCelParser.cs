using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using prineVio.Contracts;

namespace prineVio.Checks;

/// <summary>
/// Reverses the threshold CEL expressions written by <see cref="ThresholdCelGenerator"/> into
/// a <see cref="BasicCheckSpec"/>: attribute reference, comparison direction, warning and
/// critical thresholds and the declared severity. Texts are not read back.
/// Any active expression of another shape yields null.
/// </summary>
public static class ThresholdCelParser
{
    /// <summary>
    /// Only non-exponent literals are accepted. A threshold that FormatDouble wrote in E-notation
    /// makes TryParse return null.
    /// </summary>
    private static readonly Regex ActiveByIdRegex = new(
        @"^attrById\[(?<id>\d+)\]\s*(?<op>[<>])\s*(?<lit>-?\d+(?:\.\d+)?)\s*$",
        RegexOptions.Compiled);

    // Attribute names may be chained through the hierarchy with interior dots.
    private static readonly Regex ActiveByNameRegex = new(
        @"^attr\.(?<name>[A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)*)\s*(?<op>[<>])\s*(?<lit>-?\d+(?:\.\d+)?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Parses a tile's CEL strings into a <see cref="BasicCheckSpec"/>. Returns null when the
    /// active expression is missing or not a single attribute threshold comparison.
    /// </summary>
    public static BasicCheckSpec? TryParse(
        IReadOnlyDictionary<string, string> expressions,
        string? attributeDisplayPath,
        string? declaredSeverity = null)
    {
        ArgumentNullException.ThrowIfNull(expressions);

        if (!expressions.TryGetValue("active", out var active) || string.IsNullOrWhiteSpace(active)) return null;

        int attributeId;
        var resolvedPath = attributeDisplayPath;
        var attrExpr = string.Empty;
        var idMatch = ActiveByIdRegex.Match(active);
        // The name pattern is tried only when the id pattern fails.
        var byName = idMatch.Success ? Match.Empty : ActiveByNameRegex.Match(active);
        if (idMatch.Success)
        {
            attributeId = int.Parse(idMatch.Groups["id"].Value, CultureInfo.InvariantCulture);
            attrExpr = $"attrById[{attributeId}]";
        }
        else if (byName.Success)
        {
            // A by-name match replaces the caller's display path with the name found in the
            // expression.
            resolvedPath = byName.Groups["name"].Value;
            attributeId = 0;
            attrExpr = $"attr.{resolvedPath}";
        }
        else
        {
            return null;
        }

        var activeMatch = idMatch.Success ? idMatch : byName;
        var greater = activeMatch.Groups["op"].Value == ">";
        var literal = double.Parse(activeMatch.Groups["lit"].Value, CultureInfo.InvariantCulture);

        var higherIsWorse = greater;

        double? warning = null, critical = null;
        var declared = SeverityLevels.Normalise(declaredSeverity);
        var detectedSeverity = false;

        if (expressions.TryGetValue("severity", out var severity) && !string.IsNullOrWhiteSpace(severity))
        {
            // The literals come back in the order they appear in the text. For generated
            // expressions that order is critical first, then warning.
            var fromExpression = Regex.Matches(severity, Regex.Escape(attrExpr) + @"\s*[<>]\s*(?<lit>-?\d+(?:\.\d+)?)")
                .Select(m => double.Parse(m.Groups["lit"].Value, CultureInfo.InvariantCulture))
                .ToList();
            // Zero is filtered out so the trailing 0.0 fallback grade is not counted as a grade.
            var positive = CelResultLiterals.Numbers(severity).Where(g => g > 0).ToList();
            if (fromExpression.Count >= 2 && positive.Count >= 2)
            {
                critical = fromExpression[0];
                warning = fromExpression[1];
                // This only fills in a severity when none was passed. The passed-in severity
                // always wins over one inferred from the grades.
                declared ??= ThresholdCelGenerator.TryClassifyGradePair(positive[0], positive[1], out var pairLabel)
                    ? pairLabel : declared;
                detectedSeverity = true;
            }
            else if (fromExpression.Count == 1 && positive.Count == 1)
            {
                var (stdCritical, stdWarning) = ThresholdCelGenerator.GradesFor(declared);
                // With a declared severity, the grade is checked against that tier's own pair
                // first. Only when neither value matches does the generic classification run.
                if (declared is not null && positive[0] == stdCritical)
                {
                    critical = fromExpression[0];
                    detectedSeverity = true;
                }
                else if (declared is not null && positive[0] == stdWarning)
                {
                    warning = fromExpression[0];
                    detectedSeverity = true;
                }
                else
                {
                    // A known grade decides the arm and may supply the severity; an unknown
                    // grade counts as critical from the actionable critical grade upwards.
                    if (ThresholdCelGenerator.TryClassifyGrade(positive[0], out var isCritical, out var classifiedSeverity))
                    {
                        if (isCritical) critical = fromExpression[0];
                        else warning = fromExpression[0];
                        declared ??= classifiedSeverity;
                    }
                    else
                    {
                        // 24 is the actionable critical grade. An unknown grade of 22 counts as
                        // warning, and 30 counts as critical.
                        if (positive[0] >= 24) critical = fromExpression[0];
                        else warning = fromExpression[0];
                    }

                    detectedSeverity = true;
                }
            }
        }

        // Without a recognisable severity expression, the active literal is taken as the warning
        // threshold and there is no critical threshold.
        if (!detectedSeverity) warning = literal;

        // resolvedPath can still be null when the expression matched by id and no display path was
        // given.
        return new BasicCheckSpec(attributeId, resolvedPath!, higherIsWorse, warning, critical, null, null, null, declared);
    }
}

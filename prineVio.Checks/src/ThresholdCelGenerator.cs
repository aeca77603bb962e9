using System;
using System.Collections.Generic;
using System.Linq;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks;

/// <summary>The tile colours of a generated check. Each value is a preset name from
/// <see cref="ThresholdCelGenerator.ColourPresets"/> or a "#rrggbb" value.</summary>
public sealed record ThresholdTileColours(string TextColour, string PassColour, string WarningColour, string CriticalColour);

/// <summary>
/// Builds the named CEL expressions (active, severity, status, text and optionally fg/bg)
/// for a single-attribute threshold check. Output is deterministic string-building.
/// </summary>
public static class ThresholdCelGenerator
{
    /// <summary>The named colour presets and their "#rrggbb" values.</summary>
    public static readonly (string Name, string Hex)[] ColourPresets =
    [
        ("Green", "#009944"),
        ("Orange", "#f0541e"),
        ("Red", "#cf000f"),
        ("Dark Red", "#960000"),
        ("Blue", "#63c0df"),
        ("White", "#ffffff"),
        ("Black", "#000000"),
        ("Grey", "#808080"),
    ];

    /// <summary>
    /// Unused in the code shown. Each grade pair below is four points apart, critical above
    /// warning.
    /// </summary>
    private const double BandWidth = 4;

    /// <summary>
    /// The highest pair, (24, 20). It is used when no severity is declared or the declared one is
    /// not recognised.
    /// </summary>
    internal static readonly (double Critical, double Warning) ActionableGrades = (24, 20);

    internal static readonly (double Critical, double Warning) HighGrades = (20, 16);
    internal static readonly (double Critical, double Warning) MediumGrades = (16, 12);
    internal static readonly (double Critical, double Warning) LowGrades = (12, 8);
    // New expressions use the 10/6 informational pair; the legacy 13/10 pair is still
    // recognised when classifying grades.
    internal static readonly (double Critical, double Warning) InformationalGrades = (10, 6);
    /// <summary>
    /// Scanned after InformationalGrades, so a grade of 10 classifies as the critical arm of
    /// (10, 6) and never as the warning arm of this pair. Both pairs carry the "Info" label, so the
    /// returned severity is the same either way.
    /// </summary>
    internal static readonly (double Critical, double Warning) LegacyInformationalGrades = (13, 10);

    /// <summary>
    /// Known severity grade pairs, scanned in order by <see cref="TryClassifyGrade"/> and
    /// <see cref="TryClassifyGradePair"/>. The actionable pair carries no severity label.
    /// </summary>
    internal static readonly (string? Severity, double Critical, double Warning)[] KnownGradePairs =
    [
        (null, ThresholdCelGenerator.ActionableGrades.Critical, ThresholdCelGenerator.ActionableGrades.Warning),
        ("Info", ThresholdCelGenerator.InformationalGrades.Critical, ThresholdCelGenerator.InformationalGrades.Warning),
        ("Info", ThresholdCelGenerator.LegacyInformationalGrades.Critical, ThresholdCelGenerator.LegacyInformationalGrades.Warning),
        ("Low", ThresholdCelGenerator.LowGrades.Critical, ThresholdCelGenerator.LowGrades.Warning),
        ("Medium", ThresholdCelGenerator.MediumGrades.Critical, ThresholdCelGenerator.MediumGrades.Warning),
        ("High", ThresholdCelGenerator.HighGrades.Critical, ThresholdCelGenerator.HighGrades.Warning),
    ];

    /// <summary>
    /// Renders a preset colour to a "#rrggbb" string. A value starting with "#" is returned
    /// unchanged; an empty or unrecognised preset name falls back to "#ffffff".
    /// </summary>
    public static string ResolveColourHex(string? colourName)
    {
        if (string.IsNullOrEmpty(colourName)) return "#ffffff";
        // A "#" value is passed through without checking its length or hex digits.
        if (colourName.StartsWith('#')) return colourName;
        foreach (var (name, hex) in ColourPresets)
        {
            // Preset names match case-insensitively, so "dark red" resolves to "#960000".
            if (string.Equals(name, colourName, StringComparison.OrdinalIgnoreCase)) return hex;
        }

        return "#ffffff";
    }

    /// <summary>
    /// Produces the named CEL expression strings for the check. Returns an empty dictionary
    /// when the spec has no attribute path or no threshold.
    /// </summary>
    public static Dictionary<string, string> Generate(BasicCheckSpec spec, ThresholdTileColours? tileColours = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var expressions = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(spec.AttributeDisplayPath)) return expressions;

        var hasWarning = spec.WarningThreshold.HasValue;
        var hasCritical = spec.CriticalThreshold.HasValue;
        if (!hasWarning && !hasCritical) return expressions;

        var attrExpr = "attr." + spec.AttributeDisplayPath;
        var comparison = spec.HigherIsWorse ? ">" : "<";
        // GetValueOrDefault gives 0 for a missing threshold. The resulting "0.0" text is only used
        // in branches where that threshold is present.
        var warningText = FormatDouble(spec.WarningThreshold.GetValueOrDefault());
        var criticalText = FormatDouble(spec.CriticalThreshold.GetValueOrDefault());

        // When both thresholds exist, the tile becomes active at the warning limit. Otherwise it
        // becomes active at the critical limit.
        expressions["active"] = hasWarning ? $"{attrExpr} {comparison} {warningText}" : $"{attrExpr} {comparison} {criticalText}";

        var (activeStanding, statusStanding) = GradesFor(spec.DeclaredSeverity);
        var activeFormatted = FormatDouble(activeStanding);
        var statusStandingFormatted = FormatDouble(statusStanding);
        // The status labels are derived from the grades themselves.
        var statusFormattedCritical = SeverityLevels.FromScore(activeStanding);
        var statusFormattedWarning = SeverityLevels.FromScore(statusStanding);

        if (hasCritical && hasWarning)
        {
            // The critical test must come first in the ternary chain. With higher-is-worse,
            // warning 80 and critical 90, a value of 95 passes both tests and has to report the
            // critical grade, which is 24.0 for the actionable pair.
            expressions["severity"] = $"{attrExpr} {comparison} {criticalText} ? {activeFormatted} : {attrExpr} {comparison} {warningText} ? {statusStandingFormatted} : 0.0";
            expressions["status"] = $"{attrExpr} {comparison} {criticalText} ? '{statusFormattedCritical}' : {attrExpr} {comparison} {warningText} ? '{statusFormattedWarning}' : 'Pass'";
        }
        else if (hasCritical)
        {
            expressions["severity"] = $"{attrExpr} {comparison} {criticalText} ? {activeFormatted} : 0.0";
            expressions["status"] = $"{attrExpr} {comparison} {criticalText} ? '{statusFormattedCritical}' : 'Pass'";
        }
        else
        {
            expressions["severity"] = $"{attrExpr} {comparison} {warningText} ? {statusStandingFormatted} : 0.0";
            expressions["status"] = $"{attrExpr} {comparison} {warningText} ? '{statusFormattedWarning}' : 'Pass'";
        }

        // Each {value} token in a text template is replaced by the live attribute value.
        var valueExpr = $"string({attrExpr})";
        // A null or empty text becomes the empty CEL string ''.
        var passText = SubstituteTemplate(spec.PassText, valueExpr);
        var warningTextExpr = SubstituteTemplate(spec.WarningText, valueExpr);
        var criticalTextExpr = SubstituteTemplate(spec.CriticalText, valueExpr);

        if (hasCritical && hasWarning)
        {
            expressions["text"] = $"{attrExpr} {comparison} {criticalText} ? {criticalTextExpr} : {attrExpr} {comparison} {warningText} ? {warningTextExpr} : {passText}";
        }
        else if (hasCritical)
        {
            expressions["text"] = $"{attrExpr} {comparison} {criticalText} ? {criticalTextExpr} : {passText}";
        }
        else
        {
            expressions["text"] = $"{attrExpr} {comparison} {warningText} ? {warningTextExpr} : {passText}";
        }

        // Without tile colours only active, severity, status and text are produced. There is no fg
        // or bg.
        if (tileColours is null) return expressions;

        expressions["fg"] = $"'{ResolveColourHex(tileColours.TextColour)}'";
        var passHex = ResolveColourHex(tileColours.PassColour);
        var warningHex = ResolveColourHex(tileColours.WarningColour);
        var criticalHex = ResolveColourHex(tileColours.CriticalColour);
        // The background uses the same critical-first order as severity and status, so a tile's
        // colour always agrees with its status.
        if (hasCritical && hasWarning)
        {
            expressions["bg"] = $"{attrExpr} {comparison} {criticalText} ? '{criticalHex}' : {attrExpr} {comparison} {warningText} ? '{warningHex}' : '{passHex}'";
        }
        else if (hasCritical)
        {
            expressions["bg"] = $"{attrExpr} {comparison} {criticalText} ? '{criticalHex}' : '{passHex}'";
        }
        else
        {
            expressions["bg"] = $"{attrExpr} {comparison} {warningText} ? '{warningHex}' : '{passHex}'";
        }

        return expressions;
    }

    /// <summary>The <paramref name="declaredSeverity"/> tier's (critical, warning) grade pair,
    /// falling back to <see cref="ActionableGrades"/> for an unclassified value.</summary>
    internal static (double CriticalGrade, double WarningGrade) GradesFor(string? declaredSeverity) =>
        SeverityLevels.Normalise(declaredSeverity) switch
        {
            "Info" => ThresholdCelGenerator.InformationalGrades,
            "Low" => ThresholdCelGenerator.LowGrades,
            "Medium" => ThresholdCelGenerator.MediumGrades,
            "High" => ThresholdCelGenerator.HighGrades,
            _ => ThresholdCelGenerator.ActionableGrades,
        };

    /// <summary>
    /// Classifies a single grade against <see cref="KnownGradePairs"/>: whether it matched,
    /// which arm (critical vs warning) it is, and the severity label of its pair (null for
    /// the actionable pair).
    /// </summary>
    internal static bool TryClassifyGrade(double grade, out bool isCriticalArm, out string? declared)
    {
        foreach (var gradePair in KnownGradePairs)
        {
            // The critical value is compared before the warning value within each pair, and pairs
            // are taken in KnownGradePairs order. A grade that appears in two pairs therefore
            // resolves to the first match.
            if (grade == gradePair.Critical)
            {
                isCriticalArm = true;
                declared = gradePair.Severity;
                return true;
            }

            if (grade == gradePair.Warning)
            {
                isCriticalArm = false;
                declared = gradePair.Severity;
                return true;
            }
        }

        isCriticalArm = false;
        declared = null;
        return false;
    }

    /// <summary>Whether a (critical, warning) pair matches a known grade pair, and the
    /// severity label it belongs to.</summary>
    internal static bool TryClassifyGradePair(double critical, double warning, out string? declared)
    {
        foreach (var gradePair in KnownGradePairs)
        {
            // Both grades must match the same pair. (16, 12) gives "Medium", while (16, 8) gives
            // no match.
            if (critical == gradePair.Critical && warning == gradePair.Warning)
            {
                declared = gradePair.Severity;
                return true;
            }
        }

        declared = null;
        return false;
    }

    /// <summary>
    /// Convenience: builds the <see cref="BasicCheckSpec"/> and tile colours from a
    /// <see cref="SimpleCheckConfig"/> and generates the same named expressions.
    /// </summary>
    public static Dictionary<string, string> Generate(SimpleCheckConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        var spec = new BasicCheckSpec(
            AttributeTypeId: 0,
            AttributeDisplayPath: config.AttributePath ?? string.Empty,
            HigherIsWorse: config.HigherIsWorse,
            WarningThreshold: config.WarningThreshold,
            CriticalThreshold: config.CriticalThreshold,
            PassText: config.PassText,
            WarningText: config.WarningText,
            CriticalText: config.CriticalText,
            DeclaredSeverity: config.DeclaredSeverity);

        var colours = new ThresholdTileColours(
            TextColour: config.TextColour,
            PassColour: config.PassColour,
            WarningColour: config.WarningColour,
            CriticalColour: config.CriticalColour);

        return Generate(spec, colours);
    }

    /// <summary>
    /// Turns a text template into a CEL string expression: every {value} token becomes
    /// <paramref name="valueExpr"/>, every other run becomes a single-quoted CEL string
    /// literal, joined with " + ".
    /// </summary>
    private static string SubstituteTemplate(string? template, string valueExpr)
    {
        // CEL has no null string, so an empty template renders as ''.
        if (string.IsNullOrEmpty(template)) return "''";

        // This check ignores case, but the Split below is ordinal. A template containing only
        // "{VALUE}" therefore passes this check, is not split, and comes out as one literal with
        // "{VALUE}" kept.
        if (!template.Contains("{value}", StringComparison.OrdinalIgnoreCase))
        {
            return $"'{EscapeCelString(template)}'";
        }

        // "a{value}b{value}" splits into "a", "b" and "". The result is 'a' + string(attr.x) + 'b'
        // + string(attr.x), and empty runs are dropped.
        var segments = template.Split("{value}");
        var parts = new List<string>();
        for (var i = 0; i < segments.Length; i++)
        {
            if (i > 0) parts.Add(valueExpr);
            if (!string.IsNullOrEmpty(segments[i])) parts.Add($"'{EscapeCelString(segments[i])}'");
        }

        // A template of just "{value}" yields only the value expression, so parts is never empty
        // here. The fallback covers that case anyway.
        return parts.Count == 0 ? "''" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Backslashes are escaped before quotes. Doing it the other way round would double the
    /// backslash just added in front of each quote.
    /// </summary>
    private static string EscapeCelString(string s) =>
        s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);

    private static string FormatDouble(double value)
    {
        // "G" round-trips a double exactly. An integer form gets ".0" appended so the
        // literal is unambiguously a CEL double.
        var text = value.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        // Values such as 1E+20 or NaN contain no '.', so they also get ".0" appended.
        if (!text.Contains('.', StringComparison.Ordinal)) text += ".0";
        return text;
    }
}

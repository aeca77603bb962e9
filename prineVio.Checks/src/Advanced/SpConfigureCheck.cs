/*
 * A single configurable class serves many sp_configure checks. The constructor fixes which numeric
 * attribute to read, the bad value, the comparison mode, the severity and the finding text, and
 * derives the recommended value. Run reads the attribute as a double and compares it with the bad
 * value according to the mode. When the check fires, Run returns one result holding findings, a
 * tooltip and an sp_configure script for the recommended value. A missing attribute gives an empty
 * list.
 */
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Generic sp_configure value-comparison check backed by a numeric attribute.
/// </summary>
public sealed class SpConfigureCheck : IAdvancedCheck
{
    public enum CompareMode
    {
        /// <summary>Fires when the current value is <b>equal</b> to <c>badValue</c> (e.g. xp_cmdshell = 1 is bad, 0 is good).</summary>
        FireWhenEqual,
        /// <summary>Fires when the current value is <b>not equal</b> to <c>badValue</c>, which then also serves as the recommended value.</summary>
        FireWhenNotEqual,
    }

    /// <summary>
    /// The name is set per instance through the constructor, so the same class can be registered
    /// under several check names.
    /// </summary>
    public string CheckTypeName { get; }

    private readonly string _attributeName;
    private readonly string _configName;
    private readonly string _displayName;
    private readonly double _badValue;
    private readonly double _recommendedValue;
    private readonly CompareMode _mode;
    private readonly int _severity;
    private readonly string _findingWhenBad;

    public SpConfigureCheck(
        string checkTypeName,
        string attributeName,
        string configName,
        string displayName,
        double badValue,
        CompareMode mode,
        int severity,
        string findingWhenBad,
        double? recommendedValue = null)
    {
        CheckTypeName = checkTypeName;
        _attributeName = attributeName;
        _configName = configName;
        _displayName = displayName;
        _badValue = badValue;
        _mode = mode;
        _severity = severity;
        _findingWhenBad = findingWhenBad;
        // An explicit recommendation wins. Otherwise, FireWhenEqual recommends 0 when the bad
        // value is 1 and 1 for any other bad value; for example, bad 0 gives 1 and bad 5 also
        // gives 1. FireWhenNotEqual recommends the bad value itself.
        _recommendedValue = recommendedValue ?? (mode == CompareMode.FireWhenEqual
            ? (badValue == 1 ? 0 : 1)
            : badValue);
    }

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode? serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var value = targetResource.GetDouble(_attributeName);
        if (value is null) return results;

        var current = value.Value;

        // This uses exact double equality, which holds for integer-valued settings. The default
        // arm makes an undefined mode value never fire.
        var fired = _mode switch
        {
            CompareMode.FireWhenEqual => current == _badValue,
            CompareMode.FireWhenNotEqual => current != _badValue,
            _ => false,
        };

        if (!fired) return results;

        // Severity 20 or above picks one background colour and anything lower picks the other.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = _severity,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = _severity >= 20
                ? System.Drawing.Color.FromArgb(0xF0, 0x54, 0x1E)
                : System.Drawing.Color.FromArgb(0x63, 0xC0, 0xDF),
        };

        result.AddOutputText(_displayName + ": " + FormatValue(current) + ".");
        result.AddFinding("Current: " + _configName + " = " + FormatValue(current));
        result.AddFinding("Recommended: " + _configName + " = " + FormatValue(_recommendedValue));
        result.AddFinding(_findingWhenBad);
        result.OutputTooltip = $"Current: {FormatValue(current)}\r\n" +
                    $"Recommended: {FormatValue(_recommendedValue)}";
        // The recommended value is truncated to int for the script, so 2.7 would be written as
        // "2", while the findings show it through FormatValue.
        result.Script = AdvancedSqlContext.SpConfigure(_configName, ((int)_recommendedValue).ToString());

        results.Add(result);
        return results;
    }

    /// <summary>
    /// 0 and 1 get disabled and enabled labels whether or not the setting is a switch. Other values
    /// use N0 in the current culture, so 4096 shows as "4,096" under en-US and fractions are
    /// rounded.
    /// </summary>
    private static string FormatValue(double value)
    {
        if (value == 0) return "0 (disabled)";
        if (value == 1) return "1 (enabled)";
        return value.ToString("N0");
    }
}

/*
 * Compares one TempDB setting, chosen by constructor arguments, with an expected value and raises
 * one result at the configured severity when they differ. There are three modes: a boolean
 * comparison when expectedBool is set, a comparison with a compatibility level derived from the
 * server's major version, or a case-insensitive comparison with a fixed string. The script is the
 * supplied text when one is given. Otherwise, in server-version mode, it is a generated ALTER
 * DATABASE compatibility statement, and in the other modes there is no script.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Checks a single tempdb database-level setting against an expected value
/// or against the server's default (e.g. compatibility level).
/// </summary>
public sealed class TempDbSettingCheck : IAdvancedCheck
{
    private readonly string _attributeName;
    private readonly string _displayName;
    private readonly string? _expectedValue;
    private readonly int _severity;
    private readonly string _findingWhenBad;
    private readonly string? _script;
    private readonly bool _compareToServerVersion;
    /// <summary>
    /// When set, this takes precedence over _expectedValue and _compareToServerVersion for deciding
    /// the expected value.
    /// </summary>
    private readonly bool? _expectedBool;

    public string CheckTypeName { get; }

    /// <summary>
    /// Only stores its arguments, with no validation, so one class serves many check types through
    /// constructor configuration.
    /// </summary>
    public TempDbSettingCheck(
        string checkTypeName,
        string attributeName,
        string displayName,
        string? expectedValue,
        int severity,
        string findingWhenBad,
        string? script = null,
        bool compareToServerVersion = false,
        bool? expectedBool = null)
    {
        CheckTypeName = checkTypeName;
        _attributeName = attributeName;
        _displayName = displayName;
        _expectedValue = expectedValue;
        _severity = severity;
        _findingWhenBad = findingWhenBad;
        _script = script;
        _compareToServerVersion = compareToServerVersion;
        _expectedBool = expectedBool;
    }

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var tempDb = AdvancedSqlContext.FindTempDb(targetResource);
        if (tempDb == null) return results;

        string actualValue;
        string expectedValue;

        if (_expectedBool != null)
        {
            var boolValue = tempDb.GetBool(_attributeName);
            // A null reading means the setting is unknown, so nothing is flagged. A matching value
            // returns early, and only a known mismatch reaches the result.
            if (boolValue == null || boolValue == _expectedBool) return results;
            actualValue = boolValue.Value ? "enabled" : "disabled";
            expectedValue = _expectedBool.Value ? "enabled" : "disabled";
        }
        else
        {
            var attr = tempDb.GetAttribute(_attributeName);
            if (attr == null) return results;
            actualValue = attr;

            if (_compareToServerVersion)
            {
                var majorVersion = AdvancedSqlContext.GetMajorVersion(serverResource);
                // A major version of 0 is treated as unknown, so no result is raised rather than
                // comparing against "0".
                if (majorVersion == 0) return results;
                // The expected compatibility level is the major version times ten. For example,
                // major version 15 gives "150", which is compared as text with the attribute.
                expectedValue = (majorVersion * 10).ToString();
            }
            else
            {
                // With no fixed expectation, the empty string is used, so any non-null attribute
                // that is not empty counts as a mismatch.
                expectedValue = _expectedValue ?? string.Empty;
            }

            if (string.Equals(actualValue, expectedValue, StringComparison.OrdinalIgnoreCase))
                return results;
        }

        var checkResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = _severity,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = _severity >= CheckResultSeverityEnum.HIGH
                ? System.Drawing.Color.FromArgb(240, 84, 30)
                : System.Drawing.Color.FromArgb(247, 148, 29)
        };

        checkResult.AddOutputText($"TempDB {_displayName}: {actualValue}.");
        checkResult.AddFinding($"Current: {actualValue}");
        checkResult.AddFinding($"Recommended: {expectedValue}");
        checkResult.AddFinding(_findingWhenBad);
        checkResult.OutputTooltip = $"Current: {actualValue}\r\n" +
                                    $"Recommended: {expectedValue}";

        // A supplied script takes precedence over the generated compatibility-level statement.
        if (_script != null)
        {
            checkResult.Script = _script;
        }
        else if (_compareToServerVersion)
        {
            checkResult.Script = AdvancedSqlContext.AlterDatabaseCompatibilityLevel("tempdb", int.Parse(expectedValue));
        }

        results.Add(checkResult);
        return results;
    }
}

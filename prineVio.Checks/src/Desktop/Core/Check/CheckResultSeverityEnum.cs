namespace Desktop.Core.Check;

/// <summary>Grades for <see cref="CheckResult.Severity"/> used by the tempdb checks.</summary>
public static class CheckResultSeverityEnum
{
    public const int MEDIUM = 16;
    public const int HIGH = 20;
}

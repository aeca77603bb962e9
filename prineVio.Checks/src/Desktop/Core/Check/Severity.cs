namespace Desktop.Core.Check;

/// <summary>Named grades for <see cref="CheckResult.Severity"/>, mildest first.</summary>
public static class Severity
{
    public const int Pass = 0;
    public const int Warning = 16;
    public const int High = 20;
    public const int Error = 22;
    public const int Critical = 24;
}

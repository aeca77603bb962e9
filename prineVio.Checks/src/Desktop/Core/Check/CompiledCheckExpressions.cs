namespace Desktop.Core.Check;

/// <summary>
/// Compiled script objects for the expressions of one check.
/// </summary>
/// <remarks>
/// The objects are opaque to this layer so that engine-specific types do not leak into it.
/// </remarks>
public class CompiledCheckExpressions
{
    /// <summary>
    /// Every slot is nullable, so consumers must handle a missing compiled object for any
    /// expression, including Guard and Active.
    /// </summary>
    public object? Guard    { get; init; }
    public object? Active   { get; init; }
    public object? Severity { get; init; }
    public object? Status   { get; init; }
    public object? Text     { get; init; }
    public object? Tooltip  { get; init; }
    public object? Fg       { get; init; }
    public object? Bg       { get; init; }
    public object? Identifier { get; init; }
}

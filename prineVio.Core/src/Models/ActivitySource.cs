namespace prineVio.Core.Models;

/// <summary>Which underlying feed a stream row came from.</summary>
public enum ActivitySource
{
    /// <summary>
    /// Values are numbered by declaration order, so reordering changes any stored number.
    /// </summary>
    Audit,
    Activity,
    Change,
    Log,
}

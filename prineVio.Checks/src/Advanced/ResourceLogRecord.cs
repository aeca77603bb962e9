namespace prineVio.Checks.Advanced;

/// <summary>
/// A log record enriched with source/scope context from its resource.
/// </summary>
public sealed record ResourceLogRecord
{
    public required DateTime TimestampUtc { get; init; }
    /// <summary>
    /// Defaults to 9 when the producer sets no severity number, so every record carries one even
    /// without SeverityText.
    /// </summary>
    public int SeverityNumber { get; init; } = 9;
    public string? SeverityText { get; init; }
    public required string Body { get; init; }
    public required string Source { get; init; }
    public required string ScopeName { get; init; }
}

namespace prineVio.Collector.Core.Change;

/// <summary>
/// Reads semantic change events from one instance-level event source using an existing tail checkpoint.
/// </summary>
public interface IChangeSourceReader
{
    /// <summary>
    /// Stable diagnostic key for this reader, so tests and logs can name the exact reader.
    /// </summary>
    string SourceKey { get; }

    /// <summary>
    /// Reads changes after <paramref name="from"/>.
    /// </summary>
    Task<ChangeReadResult> ReadAsync(string connectionString, ChangeCheckpoint from, CancellationToken ct);
}

namespace prineVio.Collector.Core.Change;

/// <summary>
///     Opaque, source-defined position within one change stream.
/// </summary>
/// <param name="FileName">
///     The audit file being read, or <see langword="null"/> when the source does not
///     read from a file.
/// </param>
/// <param name="Offset">
///     The audit-file byte offset safe to resume from. <see langword="null"/>
///     means the file start.
/// </param>
/// <remarks>
///     <para>
///         A checkpoint is meaningful only to the source that minted it.
///     </para>
///     <para>
///         <c>ToString</c> redacts nothing because a checkpoint records a path and an
///         offset, not audit content; log lines may therefore show both.
///     </para>
/// </remarks>
public sealed record ChangeCheckpoint(string? FileName, long? Offset)
{
    /// <summary>
    ///     The start of every stream.
    /// </summary>
    public static readonly ChangeCheckpoint Beginning = new ChangeCheckpoint(FileName: null, Offset: null);
}

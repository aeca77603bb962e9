namespace prineVio.Collector.Core.Change;

/// <summary>
///     One poll's worth of normalised change signals plus the checkpoint to resume from.
/// </summary>
/// <param name="Signals">The signals read. Empty when nothing changed.</param>
/// <param name="Checkpoint">
///     The resume position — persist this and pass it back as the next watermark.
/// </param>
/// <param name="CheckpointInvalidated">
///     <see langword="true"/> when the previous checkpoint could not be honoured
///     and the source had to fall back. The caller should count this; a burst of
///     invalidations means the retention window is too short to cover the poll interval.
/// </param>
public sealed record ChangeReadResult(
    IReadOnlyList<NormalisedChangeSignal> Signals,
    ChangeCheckpoint Checkpoint,
    bool CheckpointInvalidated = false);

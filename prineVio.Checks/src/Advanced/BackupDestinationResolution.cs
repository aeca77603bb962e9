/*
 * Outcome of classifying a backup destination; IsUsable needs Problem None and a non-null Value.
 */
namespace prineVio.Checks.Advanced;

public sealed record BackupDestinationResolution(
    BackupDestinationProblem Problem,
    string? Value,
    BackupDestinationKind? Kind,
    string Reason)
{
    public bool IsUsable => Problem == BackupDestinationProblem.None && Value != null;
}

namespace prineVio.Core.Models;

/// <summary>
/// Shared load-chrome state on AuditPageModel, ObjectsPageModel, and SubjectsPageModel.
/// Drives the inline-spinner + retry-link rendering.
/// </summary>
public enum LoadPhase
{
    /// <summary>
    /// Loading is the first member, so a fresh page model starts in the spinner state without
    /// assignment.
    /// </summary>
    Loading,
    Failed,
    /// <summary>
    /// Empty is separate from Ready so a successful load with no rows can show its own message
    /// instead of an empty list.
    /// </summary>
    Empty,
    Ready,
}

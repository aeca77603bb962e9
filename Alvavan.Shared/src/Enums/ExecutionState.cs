namespace Alvavan.Shared.Enums;

/// <summary>The state of a run or of one of its tasks.</summary>
public enum ExecutionState
{
    NotStarted,
    Stopped,
    RUNNING,
    Running = RUNNING,
    PENDING,
    BUSY,
    EXECUTING,
    INFORMATION,
    INPROGRESS,
    FAILED,
    ERROR
}

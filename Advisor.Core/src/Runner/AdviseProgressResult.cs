/*
 * Records one line of worker progress: the task, a message and a state, stamped with local time
 * when it is constructed.
 */
using Alvavan.Shared.Enums;

namespace Advisor.Core.Runner;
public class AdviseProgressResult
{
    public DateTime Timestamp { get; set; }

    public IAdviseRunnerTask Task { get; set; }

    public string Text { get; set; }

    public ExecutionState State { get; set; }

    /// <summary>
    /// FFF drops trailing zeros; for example, 120 ms displays as ".12".
    /// </summary>
    public string TimestampDesc => Timestamp.ToString("HH:mm:ss.FFF");

    public string TaskDesc => Task.GetNameDesc();

    public AdviseProgressResult(IAdviseRunnerTask task, string text, ExecutionState state)
    {
        Timestamp = DateTime.Now;
        Task = task;
        Text = text;
        State = state;
    }
}

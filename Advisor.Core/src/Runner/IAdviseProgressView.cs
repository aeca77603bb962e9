/*
 * A view that exposes its runner, collects progress results and reports failures.
 */
using Alvavan.Shared.UserInterfaceManager;

namespace Advisor.Core.Runner;

public interface IAdviseProgressView : IView
{
    AdviseRunner Runner { get; }
    void AddResult(AdviseProgressResult result);
    void StopAnimationForError(string msg);
    bool HadAnyFailures();
}

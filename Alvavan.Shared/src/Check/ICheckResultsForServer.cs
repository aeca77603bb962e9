using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;

namespace Alvavan.Shared.Check;

/// <summary>One run's results for a server, keyed by check Guid, with the resources they map to.</summary>
public interface ICheckResultsForServer<TResult, TCheck> where TCheck : ICheck where TResult : ICheckResult<TCheck>
{
    DateTime TimeStamp { get; }
    IResource? ResourceMap { get; }
    Dictionary<Guid, List<TResult>> Results { get; }
    ExecutionState ExecutionState { get; set; }

    void AddResult(TResult result);
    void AddResults(Guid checkGuid, List<TResult> results);
}

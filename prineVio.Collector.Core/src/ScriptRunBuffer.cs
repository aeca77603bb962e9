using System.Collections.Concurrent;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Script runs waiting to go to the cloud with the next heartbeat. Bounded like
/// <see cref="Logging.InMemoryLogBuffer"/>: when full, the oldest run is dropped.
/// </summary>
public sealed class ScriptRunBuffer
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<CollectorScriptRunDto> _queue = new();

    public ScriptRunBuffer(int capacity = 2000) => _capacity = Math.Max(1, capacity);

    public void Add(CollectorScriptRunDto run)
    {
        while (_queue.Count >= _capacity && _queue.TryDequeue(out _)) { }
        _queue.Enqueue(run);
    }

    /// <summary>Removes and returns up to <paramref name="max"/> runs, oldest first; null when there are none.</summary>
    public List<CollectorScriptRunDto>? DrainUpTo(int max)
    {
        var drained = new List<CollectorScriptRunDto>();
        while (drained.Count < max && _queue.TryDequeue(out var run)) drained.Add(run);
        return drained.Count > 0 ? drained : null;
    }
}

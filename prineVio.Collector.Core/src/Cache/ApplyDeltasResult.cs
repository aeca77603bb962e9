namespace prineVio.Collector.Core.Cache;

/// <summary>
/// Reports what applying a batch of poll deltas actually did.
/// <list type="bullet">
///   <item><description><see cref="AttributesTouched"/> counts attributes whose state actually advanced.</description></item>
///   <item><description><see cref="AttributesSkipped"/> counts deltas that were not applied, so a skip is never silent.</description></item>
///   <item><description><see cref="Conflicts"/> counts deltas that could not be reconciled with the stored state.</description></item>
/// </list>
/// </summary>
public readonly record struct ApplyDeltasResult(int AttributesTouched, int AttributesSkipped, int Conflicts)
{
}

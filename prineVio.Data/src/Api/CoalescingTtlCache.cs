using System.Collections.Concurrent;
using Alvavan.Shared.Logging;

namespace prineVio.Data.Api;

/// <summary>
/// Base for the reference-data and mapping caches: a TTL-guarded memory store with single-flight load coalescing.
/// Exactly one shared loader runs per key at a time. When a reload fails, non-empty stale data is served and kept for another TTL;
/// with nothing usable cached the failure is rethrown. Entries can be dropped with <see cref="InvalidateAll" /> and <see cref="InvalidatePrefix" />. Thread-safe.
/// </summary>
/// <typeparam name="T">Cached item type.</typeparam>
public abstract class CoalescingTtlCache<T>
{
    protected static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound on stored keys. Past it, the oldest entries (by <see cref="Entry.LoadedAtUtc" />) are pruned back down to <see cref="PruneLowWater" />.</summary>
    private const int MaxEntries = 1024;

    /// <summary>Low-water mark pruning drains down to, so a full cache amortizes to about one prune pass per 128 new keys.</summary>
    private const int PruneLowWater = 896;

    private readonly TimeSpan _ttl;
    private readonly TimeSpan _emptyTtl;
    private readonly string _label;
    private readonly IAfLogger? _logger;

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Lazy<Task<CachedList<T>>>> _inflight = new(StringComparer.Ordinal);

    /// <summary>Monotonic load sequence; assigned before a loader runs so a load that began before an invalidation cannot repopulate.</summary>
    private long _loadStamp;

    /// <summary>
    /// Stamp value at the most recent <see cref="InvalidateAll" /> or <see cref="InvalidatePrefix" />. Loads stamped at or below it discard their result instead of storing, which closes the window where
    /// an invalidation lands while that key's load is in flight.
    /// </summary>
    private long _invalidationBar;

    /// <summary>Creates a cache whose non-empty entries stay fresh for <paramref name="ttl" />.</summary>
    /// <remarks>
    /// Empty results are tagged with the shorter <paramref name="emptyTtl" /> (defaulting to <paramref name="ttl" />, capped at 3 seconds)
    /// so a just-created object is not hidden behind a negative entry for long.
    /// </remarks>
    protected CoalescingTtlCache(TimeSpan ttl, string label, IAfLogger? logger = null, TimeSpan? emptyTtl = null)
    {
        _ttl = ttl;
        _label = label;
        _logger = logger;
        // For example, a 30s TTL gives a 3s empty TTL, and a 1s TTL gives 1s, so the empty TTL
        // never exceeds the main one unless it is passed explicitly.
        _emptyTtl = emptyTtl ?? (ttl < TimeSpan.FromSeconds(3) ? ttl : TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Returns the cached list under <paramref name="key" />, loading it through <paramref name="loader" /> when it is missing, stale, or <paramref name="forceRefresh" /> is set.
    /// </summary>
    public async Task<IReadOnlyList<T>> GetAsync(string key, Func<CancellationToken, Task<IReadOnlyList<T>>> loader, bool forceRefresh, CancellationToken ct)
    {
        var page = await GetPageAsync(key, async c =>
        {
            var items = await loader(c).ConfigureAwait(false);
            return CachedList<T>.Complete(items);
        }, forceRefresh, ct).ConfigureAwait(false);

        return page.Items;
    }

    /// <summary>
    /// Returns the cached page under <paramref name="key" />, loading it through <paramref name="loader" /> when it is missing, stale, or <paramref name="forceRefresh" /> is set.
    /// A failed reload serves a non-empty stale entry when one exists; otherwise the failure is rethrown.
    /// </summary>
    public async Task<CachedList<T>> GetPageAsync(string key, Func<CancellationToken, Task<CachedList<T>>> loader, bool forceRefresh, CancellationToken ct)
    {
        var hasStale = _entries.TryGetValue(key, out var cached);

        if (!forceRefresh && hasStale)
        {
            // An empty result uses the shorter empty TTL, so with the 3 second cap an empty list
            // is retried after 3s while a non-empty one lasts the full TTL.
            var ttl = cached!.Dtos.Count == 0 ? _emptyTtl : _ttl;
            if (DateTimeOffset.UtcNow - cached.LoadedAtUtc < ttl)
            {
                return cached.Payload;
            }
        }

        try
        {
            if (forceRefresh)
            {
                // Dropping the registration makes the next ordinary caller start a new shared load
                // instead of joining one that began before this forced refresh. The older load may
                // still finish, but its lower stamp keeps it from overwriting this result.
                _inflight.TryRemove(key, out _);
                return await LoadAndStoreAsync(key, loader, ct).ConfigureAwait(false);
            }

            return await CoalescedLoadAsync(key, loader, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (hasStale && cached!.Dtos.Count > 0)
        {
            _logger?.LogError(ex, "{Cache} reload failed for {Key}; serving {Count} stale item(s) to keep it usable", _label, key, cached.Dtos.Count);
            // The TTL for the re-stamped entry follows the non-empty rule, so the stale data is
            // served for the full TTL before the next retry.
            DeferReload(key, cached);
            return cached.Payload;
        }
        catch (OperationCanceledException)
        {
            // A timeout or disconnect from this caller is not the loader's fault; let it propagate untouched
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "{Cache} load failed for {Key} with no usable cached value", _label, key);
            throw;
        }
    }

    /// <summary>Drops every cached entry, forcing the next access to load fresh data.</summary>
    /// <remarks>
    /// The invalidation bar is raised before the stores are cleared, so every load begun earlier, whether started before this call or still in flight,
    /// finishes without repopulating.
    /// </remarks>
    public void InvalidateAll()
    {
        // Taking the new stamp and publishing it as the bar in one step means every load that
        // already took a stamp sits at or below the bar. Clearing the stores first would let such
        // a load write its result back before the bar rose.
        Interlocked.Exchange(ref _invalidationBar, Interlocked.Increment(ref _loadStamp));
        _inflight.Clear();
        _entries.Clear();
    }

    /// <summary>Drops every cached (and in-flight) entry whose key begins with <paramref name="prefix" />, forcing their next access to load fresh data.</summary>
    public void InvalidatePrefix(string prefix)
    {
        ArgumentException.ThrowIfNullOrEmpty(prefix);

        // The bar is shared by all keys, so raising it here also keeps other running loads from
        // storing; those keys simply load again on their next access.
        Interlocked.Exchange(ref _invalidationBar, Interlocked.Increment(ref _loadStamp));

        // Enumerating a ConcurrentDictionary while removing from it does not throw. Keys added
        // during the loop may be missed.
        foreach (var key in _entries.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                _entries.TryRemove(key, out _);
            }
        }

        foreach (var key in _inflight.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                _inflight.TryRemove(key, out _);
            }
        }
    }

    /// <summary>Joins the caller to the single shared load for <paramref name="key" />, starting it when no load is already running.</summary>
    /// <remarks>
    /// The shared load runs under <see cref="CancellationToken.None" /> and the per-key in-flight registration is cleared on completion, fault, and cancellation alike,
    /// so one caller abandoning a slow upstream cannot cancel or leak the load that every other caller is waiting on.
    /// </remarks>
    private async Task<CachedList<T>> CoalescedLoadAsync(string key, Func<CancellationToken, Task<CachedList<T>>> loader, CancellationToken ct)
    {
        var shared = _inflight.GetOrAdd(key, static (_, s) =>
        {
            Lazy<Task<CachedList<T>>>? self = null;
            // The Lazy captures itself so RunSharedAsync can remove exactly this registration.
            // GetOrAdd may build a losing Lazy in a race, but only the stored one's Value is ever
            // read, so one loader runs per key.
            self = new Lazy<Task<CachedList<T>>>(() => s.Cache.RunSharedAsync(s.Key, s.Loader, () => self!));
            return self;
        }, (Cache: this, Key: key, Loader: loader));

        // WaitAsync lets this caller stop waiting on its own token while the shared load keeps
        // running for everyone else.
        var load = await shared.Value.WaitAsync(ct).ConfigureAwait(false);

        return load;
    }

    private async Task<CachedList<T>> RunSharedAsync(string key, Func<CancellationToken, Task<CachedList<T>>> loader, Func<Lazy<Task<CachedList<T>>>> self)
    {
        try
        {
            return await LoadAndStoreAsync(key, loader, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Removes only this load's registration, so a newer load registered under the same key stays in place
            _inflight.TryRemove(new KeyValuePair<string, Lazy<Task<CachedList<T>>>>(key, self()));
        }
    }

    /// <summary>Re-stamps the stale entry for <paramref name="key" /> as fresh, so requests keep serving it for another TTL instead of retrying a failing upstream each time.</summary>
    /// <remarks>
    /// The update compares against the stale snapshot passed in (not a fresh read), so it fails when an invalidation or a newer load replaced
    /// or removed the entry in the meantime, and cannot bring back data an invalidation had just removed.
    /// </remarks>
    private void DeferReload(string key, Entry stale)
    {
        // Re-stamping the stale snapshot stops the failing reload from re-firing on every request until the outage ends
        _entries.TryUpdate(key, new Entry
        {
            Payload = stale.Payload,
            LoadedAtUtc = DateTimeOffset.UtcNow,
            Stamp = stale.Stamp
        }, stale);
    }

    /// <summary>Runs <paramref name="loader" />, stores the result unless its load began before an invalidation, and returns it.</summary>
    private async Task<CachedList<T>> LoadAndStoreAsync(string key, Func<CancellationToken, Task<CachedList<T>>> loader, CancellationToken ct)
    {
        // The stamp is taken before the loader runs, not after, so the stamp order follows the
        // order in which loads began rather than the order in which they finished.
        var stamp = Interlocked.Increment(ref _loadStamp);
        var dtos = await loader(ct).ConfigureAwait(false);

        // The bar check runs after the loader returns, so a load that began before InvalidateAll
        // still hands its result to its own callers but never stores it.
        if (stamp <= Volatile.Read(ref _invalidationBar))
        {
            return dtos;
        }

        var now = DateTimeOffset.UtcNow;

        // Keep the existing entry when it came from a load that began later, so a slow older load cannot overwrite newer data
        _entries.AddOrUpdate(key,
            static (_, s) => new Entry { Payload = s.Dtos, LoadedAtUtc = s.Now, Stamp = s.Stamp },
            static (_, existing, s) => s.Stamp <= existing.Stamp ? existing : new Entry { Payload = s.Dtos, LoadedAtUtc = s.Now, Stamp = s.Stamp },
            (Dtos: dtos, Now: now, Stamp: stamp));

        PruneIfOversized();

        return dtos;
    }

    /// <summary>Drops the oldest entries when the store has grown past the cap, so a stream of one-off keys cannot grow it without limit.</summary>
    /// <remarks>
    /// Only trims past <see cref="MaxEntries" />. Pruning back to <see cref="PruneLowWater" /> rather than the cap lets a full cache absorb new keys before the next sort.
    /// </remarks>
    private void PruneIfOversized()
    {
        if (_entries.Count <= MaxEntries)
        {
            return;
        }

        // The snapshot is a copy, so only entries still present are pruned; a removal that lost a race leaves TryRemove a harmless false
        foreach (var oldest in _entries.ToArray().OrderBy(kv => kv.Value.LoadedAtUtc).Take(_entries.Count - PruneLowWater))
        {
            _entries.TryRemove(oldest.Key, out _);
        }
    }

    /// <summary>A loaded snapshot tagged with when it was fetched and the load sequence it belongs to.</summary>
    private sealed class Entry
    {
        /// <summary>Loaded value, used as-is until <see cref="LoadedAtUtc" /> ages past the TTL the subclass configured (the shorter empty-result TTL when <see cref="Payload" /> is empty).</summary>
        public required CachedList<T> Payload { get; init; }

        /// <summary>Cached result, empty when the load found nothing; shorthand for <see cref="Payload" /> items.</summary>
        public IReadOnlyList<T> Dtos => Payload.Items;

        /// <summary>UTC time the result was loaded, compared with the active TTL to decide freshness.</summary>
        public required DateTimeOffset LoadedAtUtc { get; init; }

        /// <summary>Load sequence assigned when this load began; later sequences supersede it and an invalidation bar discards anything stamped at or below it.</summary>
        public required long Stamp { get; init; }
    }
}

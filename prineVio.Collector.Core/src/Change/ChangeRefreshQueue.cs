namespace prineVio.Collector.Core.Change;

using prineVio.Contracts;

/// <summary>
/// The per-connector debounce queue.
///
/// It holds refresh intents until they are due and coalesces duplicates for the same
/// script type, so only ONE refresh runs per affected connector per window regardless
/// of how many events arrived.
///
/// ## The contract
///
/// <list type="bullet">
/// <item><see cref="Pending.MergedCount"/> counts events coalesced INTO ONE REFRESH,
/// never into silence. A burst of 120 intents is one refresh whose merge count is 120
/// — not 120 lost refreshes.</item>
/// <item><b><see cref="Pending.FirstSeenUtc"/> is never refreshed on coalesce.</b> A
/// refresh that keeps being requested must not be able to pretend it is fresh by
/// refreshing the timestamp it is judged on. It may only raise the urgency.</item>
/// <item><b><see cref="Pending.Reason"/> keeps the first reason</b>; a drained intent
/// carries the coalesce count as suffix.</item>
/// </list>
/// </summary>
public sealed class ChangeRefreshQueue
{
    /// <summary>
    /// Normal and low priorities wait this long after first-seen before they can drain; critical
    /// never waits, as DebounceFor returns zero for it.
    /// </summary>
    public static readonly TimeSpan DefaultNormalDebounce = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DefaultLowDebounce = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counts distinct script types, not events: coalesced intents never take a new slot, so a full
    /// queue still accepts repeats for types already pending.
    /// </summary>
    public const int DefaultCapacity = 2_000;

    private readonly TimeSpan _normalDebounce;
    private readonly TimeSpan _lowDebounce;
    private readonly int _capacity;
    private long _coalesced;
    private long _rejected;
    private readonly object _lock = new();

    /// <summary>Held by script type id — the refresh unit.</summary>
    private readonly Dictionary<int, Pending> _pending = new();

    public ChangeRefreshQueue(
        TimeSpan? normalDebounce = null,
        TimeSpan? lowDebounce = null,
        int capacity = DefaultCapacity)
    {
        _normalDebounce = normalDebounce ?? DefaultNormalDebounce;
        _lowDebounce = lowDebounce ?? DefaultLowDebounce;
        // A zero or negative capacity falls back to the default, because a capacity of zero would
        // reject every new intent.
        _capacity = capacity > 0 ? capacity : DefaultCapacity;
    }

    /// <summary>
    /// Coalesce-merge of a refresh. Returns whether the intent joined the queue: false
    /// means the queue is at capacity and the intent was rejected.
    ///
    /// Coalescing unions the scopes, takes the more urgent priority and keeps the EARLIER
    /// first-seen. The ready time is recomputed from that first-seen, so a refresh kept
    /// due by a stream of events still runs rather than pushing itself further away.
    /// </summary>
    public bool Enqueue(RefreshIntent intent, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(intent);

        lock (_lock)
        {
            // Coalescing is checked before capacity, so a full queue still merges into existing
            // entries and only rejects new script types.
            if (_pending.TryGetValue(intent.ScriptTypeId, out var existing))
            {
                // More urgent wins; the first reason is kept and the merge count records
                // the rest.
                var merged = existing.Priority < intent.Priority ? existing.Priority : intent.Priority;
                // ReadyUtc is rebuilt from the original first-seen plus the merged debounce. With
                // a normal debounce of 2s, first seen at 10:00:00 and raised to critical at
                // 10:00:01, it becomes ready at 10:00:00 and drains at once.
                _pending[intent.ScriptTypeId] = existing with
                {
                    Scope = existing.Scope.Union(intent.Scope),
                    Priority = merged,
                    ReadyUtc = existing.FirstSeenUtc + DebounceFor(merged),
                    MergedCount = existing.MergedCount + 1,
                    Reason = existing.Reason,
                };
                _coalesced++;
                return true;
            }

            // Rejection happens only for a script type not yet pending; the caller gets false and
            // Rejected goes up.
            if (_pending.Count >= _capacity)
            {
                // Full: the intent is rejected and counted, so "the queue is full" does
                // not look like "there are no changes".
                _rejected++;
                return false;
            }

            // MergedCount starts at 1 for the intent itself, so the drained suffix reports
            // MergedCount - 1 extra events.
            _pending[intent.ScriptTypeId] = new Pending
            {
                ScriptTypeId = intent.ScriptTypeId,
                Scope = intent.Scope,
                Priority = intent.Priority,
                FirstSeenUtc = nowUtc,
                ReadyUtc = nowUtc + DebounceFor(intent.Priority),
                MergedCount = 1,
                Reason = intent.Reason,
            };
            return true;
        }
    }

    /// <summary>
    /// Bounded drain of the ready set, most urgent first, oldest first within an
    /// urgency.
    /// </summary>
    public IReadOnlyList<RefreshIntent> DrainReady(DateTime nowUtc, int max = 10)
    {
        // A zero or negative max returns at once and never takes the lock or removes anything.
        if (max <= 0)
        {
            return Array.Empty<RefreshIntent>();
        }

        lock (_lock)
        {
            // Ties within a priority go to the earliest first-seen. A long-coalesced entry keeps
            // its old timestamp, so it is never starved by newer ones.
            var ready = _pending.Values
                .Where(p => nowUtc >= p.ReadyUtc)
                .OrderBy(p => (int)p.Priority)
                .ThenBy(p => p.FirstSeenUtc)
                .Take(max)
                .ToList();

            // Drained entries are removed inside the same lock, so a concurrent Enqueue for that
            // type starts a fresh entry rather than merging into a refresh already handed out.
            foreach (var item in ready)
            {
                _pending.Remove(item.ScriptTypeId);
            }

            return ready
                .Select(p => new RefreshIntent(
                    p.ScriptTypeId,
                    p.Scope,
                    p.Priority,
                    p.MergedCount > 1 ? $"{p.Reason} (+{p.MergedCount - 1} coalesced)" : p.Reason))
                .ToList();
        }
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _pending.Count;
            }
        }
    }

    /// <summary>
    /// Events coalesced into already-pending refreshes. A busy instance coalesces
    /// constantly by design; this number going up is the queue doing its job.
    /// </summary>
    public long Coalesced
    {
        get
        {
            lock (_lock)
            {
                return _coalesced;
            }
        }
    }

    /// <summary>
    /// Age of the oldest PENDING intent — NOT how long a refresh has been running.
    /// Returns <c>null</c> when nothing is pending, because "zero" and "no backlog" must
    /// not read the same.
    /// </summary>
    public TimeSpan? OldestAge(DateTime nowUtc)
    {
        lock (_lock)
        {
            // Min would throw on an empty sequence, which is why the empty check comes first.
            return _pending.Count == 0
                ? null
                : nowUtc - _pending.Values.Min(p => p.FirstSeenUtc);
        }
    }

    public long Rejected
    {
        get
        {
            lock (_lock)
            {
                return _rejected;
            }
        }
    }

    /// <summary>
    /// Any priority other than Critical or Low, including unknown values, uses the normal debounce.
    /// </summary>
    private TimeSpan DebounceFor(RefreshPriority priority) => priority switch
    {
        RefreshPriority.Critical => TimeSpan.Zero,
        RefreshPriority.Low => _lowDebounce,
        _ => _normalDebounce,
    };

    private sealed record Pending
    {
        public required int ScriptTypeId { get; init; }

        public required ChangeScope Scope { get; init; }

        public required RefreshPriority Priority { get; init; }

        /// <summary>NEVER refreshed on coalesce — see OldestAge.</summary>
        public required DateTime FirstSeenUtc { get; init; }

        public required DateTime ReadyUtc { get; init; }

        public required int MergedCount { get; init; }

        public required string Reason { get; init; }
    }
}

using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace prineVio.Collector.Core.Logging;

/// <summary>
/// One captured ILogger line, host-side. Category is carried as a string (the
/// logger's category name).
/// </summary>
public sealed record BufferedLogEntry(DateTime TimestampUtc, LogLevel Level,
    string Category, string Message, string? Exception);

/// <summary>
/// Thread-safe bounded ring buffer of log entries. Loggers
/// enqueue; the host drains up to a cap per cycle.
/// When full, the OLDEST entry is dropped on insert — we keep recent context.
///
/// Two lanes:
///  • SHIP lane (the platform-bound queue) receives a line iff it meets the
///    ship level passed to <see cref="Offer"/>.
///  • CONTEXT ring (N lines, default 20) holds the most recent lines that do
///    NOT meet the ship level.
/// When a line at or above the ship level enters the ship lane, the
/// context ring drains into it FIRST (in order) — so a Warning/Error arrives
/// WITH its preceding lines. The context ring clears after that.
/// </summary>
public sealed class InMemoryLogBuffer
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<BufferedLogEntry> _queue = new();

    // Context ring: recent non-ship lines awaiting promotion. All access goes through _contextLock.
    private readonly object _contextLock = new();
    private readonly Queue<BufferedLogEntry> _context;
    private readonly int _contextCapacity;

    public InMemoryLogBuffer(int capacity = 500, int contextCapacity = 20)
    {
        // Capacity below 1 is raised to 1; a negative context capacity becomes 0, which disables
        // the ring.
        if (capacity < 1) capacity = 1;
        _capacity = capacity;
        _contextCapacity = contextCapacity < 0 ? 0 : contextCapacity;
        // The initial allocation is capped at 64 entries; the queue still grows to
        // _contextCapacity.
        _context = new Queue<BufferedLogEntry>(Math.Min(_contextCapacity, 64));
    }

    public int Capacity => _capacity;
    public int ContextCapacity => _contextCapacity;
    public int Count => _queue.Count; // approximate under concurrency; fine for host-status

    /// <summary>Adds an entry to the ship queue unconditionally, dropping the oldest entries when full.</summary>
    public void Enqueue(BufferedLogEntry entry)
    {
        // Count and trim are not atomic with Enqueue, so concurrent writers can briefly exceed the
        // capacity.
        while (_queue.Count >= _capacity && _queue.TryDequeue(out _)) { }
        _queue.Enqueue(entry);
    }

    /// <summary>
    /// The single seam every logger entry passes: ship decision + context
    /// ring. <paramref name="shipLevel"/> is the CURRENT ship
    /// minimum — passed by the provider from the ship switch.
    /// </summary>
    public void Offer(BufferedLogEntry entry, LogLevel shipLevel)
    {
        if (entry.Level >= shipLevel)
        {
            // Ship line: drain the context ring into the queue FIRST (in order),
            // so this entry arrives WITH its preceding lines.
            if (_contextCapacity > 0)
            {
                BufferedLogEntry[]? drained = null;
                lock (_contextLock)
                {
                    if (_context.Count > 0)
                    {
                        // Copied under the lock and enqueued after it, so loggers are not held on
                        // the context lock while the queue trims.
                        drained = _context.ToArray();
                        _context.Clear();
                    }
                }
                if (drained is not null)
                    foreach (var c in drained) Enqueue(c);
            }
            Enqueue(entry);
            return;
        }

        // Below ship level: ring the recent ones; they promote when a
        // shippable line arrives, and simply drop off the ring otherwise.
        if (_contextCapacity == 0) return;
        lock (_contextLock)
        {
            // Drops the oldest context line first, so the ring keeps the most recent
            // _contextCapacity lines.
            while (_context.Count >= _contextCapacity)
                _context.Dequeue();
            _context.Enqueue(entry);
        }
    }

    /// <summary>
    /// Pulls what's buffered in the ship queue up to <paramref name="max"/>,
    /// oldest first.
    /// </summary>
    public List<BufferedLogEntry> DrainUpTo(int max)
    {
        if (max < 1) return new List<BufferedLogEntry>();
        // The initial capacity is only a sizing hint; the loop still stops at max or when the
        // queue is empty.
        var taken = new List<BufferedLogEntry>(Math.Min(max, _queue.Count));
        while (taken.Count < max && _queue.TryDequeue(out var e)) taken.Add(e);
        return taken;
    }
}

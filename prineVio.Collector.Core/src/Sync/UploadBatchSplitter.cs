using prineVio.Collector.Core.Models;

namespace prineVio.Collector.Core.Sync;

/// <summary>
/// One byte-bounded upload part, carrying the row ids of its rows so they can be marked sent
/// once the part is acknowledged.
/// </summary>
public sealed class UploadPart
{
    public List<(long RowId, Resource Row)> Resources { get; } = [];
    public List<(long RowId, ResourceAttribute Row)> Attributes { get; } = [];
    public List<(long RowId, Metric Row)> Metrics { get; } = [];
    public List<(long RowId, Event Row)> Events { get; } = [];
    public List<(long RowId, LogEntry Row)> Logs { get; } = [];

    internal long EstimatedBytes;

    internal int RowCount => Resources.Count + Attributes.Count + Metrics.Count + Events.Count + Logs.Count;

    public bool IsEmpty => RowCount == 0;
}

/// <summary>
/// A row that is never shipped: its own estimated size reaches the quarantine limit, or the
/// resource that owns it was quarantined.
/// </summary>
public readonly record struct QuarantinedRow(
    long RowId,
    string Table,
    string? OwnerExternalId,
    long EstimatedBytes,
    string Kind);

public sealed class UploadSplit
{
    public List<UploadPart> Parts { get; } = [];
    public List<QuarantinedRow> Quarantined { get; } = [];
}

/// <summary>
/// Splits a segment's rows into byte-bounded upload parts. Each resource's own rows are added
/// right after the resource, and each part is filled up to the size budget.
/// </summary>
public static class UploadBatchSplitter
{
    // Upper estimates of fixed per-row JSON overhead (field names, braces, commas, nested
    // blocks), so a row's size can be estimated without serializing it.
    private const long ResourceOverhead = 320;
    private const long AttributeOverhead = 260;
    private const long MetricOverhead = 200;
    private const long EventOverhead = 360;
    private const long LogOverhead = 340;

    private static long Chars(string? s) => s == null ? 0 : (long)(s.Length * 1.2) + 2;
    private static long RawChars(string? s) => s?.Length ?? 0;

    internal static long Estimate(Resource r) =>
        ResourceOverhead + Chars(r.Name) + Chars(r.Type) + Chars(r.ExternalId) + Chars(r.ParentExternalId);

    internal static long Estimate(ResourceAttribute a) =>
        AttributeOverhead + Chars(a.AttributeTypeName) + Chars(a.Key) + Chars(a.Value);

    internal static long Estimate(Metric m) =>
        MetricOverhead + Chars(m.MetricTypeName) + Chars(m.Name);

    internal static long Estimate(Event e) =>
        EventOverhead + Chars(e.Type) + Chars(e.Title) + Chars(e.Message) + Chars(e.RawData);

    internal static long Estimate(LogEntry l) =>
        LogOverhead + Chars(l.Body) + Chars(l.Source) + Chars(l.ScopeName) + Chars(l.AttributesJson);

    // The per-row floor: the raw character count of the row's string content, without overhead.
    // A row is quarantined only when even this floor reaches the quarantine limit.
    internal static long EstimateFloor(Resource r) =>
        RawChars(r.Name) + RawChars(r.Type) + RawChars(r.ExternalId) + RawChars(r.ParentExternalId);

    internal static long EstimateFloor(ResourceAttribute a) =>
        RawChars(a.AttributeTypeName) + RawChars(a.Key) + RawChars(a.Value);

    internal static long EstimateFloor(Metric m) =>
        RawChars(m.MetricTypeName) + RawChars(m.Name);

    internal static long EstimateFloor(Event e) =>
        RawChars(e.Type) + RawChars(e.Title) + RawChars(e.Message) + RawChars(e.RawData);

    internal static long EstimateFloor(LogEntry l) =>
        RawChars(l.Body) + RawChars(l.Source) + RawChars(l.ScopeName) + RawChars(l.AttributesJson);

    /// <summary>
    /// Splits one segment's worth of rows into byte-bounded parts. Resources are walked in
    /// <see cref="TopologicalOrder"/> so a parent always comes before its children, and each
    /// resource's own attributes/metrics/events/logs follow it. A resource whose floor estimate
    /// reaches <paramref name="quarantineBytes"/>, or whose parent was quarantined, is
    /// quarantined together with all of its own rows. Rows whose owner is not one of this
    /// segment's resources are appended after all resources.
    ///
    /// Size control is estimated, not measured. <paramref name="budgetBytes"/> must already
    /// include any envelope headroom; this type does not reserve its own headroom.
    /// </summary>
    public static UploadSplit Split(
        IReadOnlyList<(long RowId, Resource Row)> resources,
        IReadOnlyList<(long RowId, ResourceAttribute Row)> attributes,
        IReadOnlyList<(long RowId, Metric Row)> metrics,
        IReadOnlyList<(long RowId, Event Row)> events,
        IReadOnlyList<(long RowId, LogEntry Row)> logs,
        long budgetBytes,
        long quarantineBytes,
        int maxRowsPerPart)
    {
        // A non-positive budget is raised to 1 so Fits stays meaningful; with a budget of 1 every
        // row fails Fits and each part then holds a single row, since an empty part always takes
        // its first row.
        if (budgetBytes < 1)
        {
            budgetBytes = 1;
        }

        // Same floor for the row cap: at least one row per part, so the split always makes
        // progress.
        if (maxRowsPerPart < 1)
        {
            maxRowsPerPart = 1;
        }

        var result = new UploadSplit();

        // Buckets are keyed case-insensitively and a null owner falls into the "" bucket, which
        // EmitOrphans treats as orphaned.
        var attrsByOwner = Bucket(attributes, static x => x.Row.ResourceExternalId);
        var metricsByOwner = Bucket(metrics, static x => x.Row.ResourceExternalId);
        var eventsByOwner = Bucket(events, static x => x.Row.ResourceExternalId ?? "");
        var logsByOwner = Bucket(logs, static x => x.Row.ResourceExternalId);

        // Owner lookups, parent lookups and quarantine checks all use OrdinalIgnoreCase, so
        // external ids differing only in case are one resource.
        var inGroup = new HashSet<string>(resources.Select(static r => r.Row.ExternalId), StringComparer.OrdinalIgnoreCase);

        var ordered = TopologicalOrder(resources, inGroup);

        var quarantinedResources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Runs in topological order so a parent's quarantine is known before its children are
        // checked; quarantine therefore spreads down the whole subtree.
        foreach (var (rid, r) in ordered)
        {
            // Despite the name, this is true when the parent was already quarantined in this pass.
            var hasSelfParent = !string.IsNullOrEmpty(r.ParentExternalId) &&
                                quarantinedResources.Contains(r.ParentExternalId!);
            if (!hasSelfParent && EstimateFloor(r) < quarantineBytes)
            {
                continue;
            }

            quarantinedResources.Add(r.ExternalId);
            result.Quarantined.Add(new QuarantinedRow(rid, "resources", r.ParentExternalId, Estimate(r), "resource"));
        }

        // Rows of quarantined resources are quarantined and removed from their buckets here, so
        // neither AddOwnerRows nor EmitOrphans can ship them later.
        QuarantineOwnedBy(attrsByOwner, quarantinedResources, "attributes", "attribute", result, static a => a.ResourceExternalId,
            static a => Estimate(a));
        QuarantineOwnedBy(metricsByOwner, quarantinedResources, "metrics", "metric", result, static m => m.ResourceExternalId,
            static m => Estimate(m));
        QuarantineOwnedBy(eventsByOwner, quarantinedResources, "events", "event", result, static e => e.ResourceExternalId,
            static e => Estimate(e));
        QuarantineOwnedBy(logsByOwner, quarantinedResources, "logs", "log", result, static l => l.ResourceExternalId,
            static l => Estimate(l));

        var current = new UploadPart();

        void Flush()
        {
            if (current.IsEmpty)
            {
                return;
            }

            result.Parts.Add(current);
            current = new UploadPart();
        }

        // A part is full on either the byte budget or the row cap; the row check uses the count
        // before the add, so a part never exceeds maxRowsPerPart.
        bool Fits(long est) =>
            current.EstimatedBytes + est <= budgetBytes && current.RowCount < maxRowsPerPart;

        // Only checks the size and reserves the bytes; the caller must add the row to current
        // after true, and must skip it on false.
        bool TryAdd(long rowId, long est, long floor, string table, string owner, string kind)
        {
            // Row-level quarantine uses the raw floor, not the overhead estimate, so a row is set
            // aside only when its content alone reaches the limit.
            if (floor >= quarantineBytes)
            {
                result.Quarantined.Add(new QuarantinedRow(rowId, table, owner, est, kind));
                return false;
            }

            // An empty part always accepts the row, so a row larger than the budget but under the
            // quarantine limit ships alone in an oversized part rather than looping forever.
            if (!current.IsEmpty && !Fits(est))
            {
                Flush();
            }

            current.EstimatedBytes += est;
            return true;
        }

        // Owner rows are emitted attributes, metrics, events, logs, and may spill into later
        // parts, but always after the part holding their resource.
        void AddOwnerRows(string ownerExternalId)
        {
            if (attrsByOwner.TryGetValue(ownerExternalId, out var aBucket))
            {
                foreach (var (rid, a) in aBucket)
                {
                    if (!TryAdd(rid, Estimate(a), EstimateFloor(a), "attributes", a.ResourceExternalId, "attribute"))
                    {
                        continue;
                    }

                    current.Attributes.Add((rid, a));
                }
            }

            if (metricsByOwner.TryGetValue(ownerExternalId, out var mBucket))
            {
                foreach (var (rid, m) in mBucket)
                {
                    if (!TryAdd(rid, Estimate(m), EstimateFloor(m), "metrics", m.ResourceExternalId, "metric"))
                    {
                        continue;
                    }

                    current.Metrics.Add((rid, m));
                }
            }

            if (eventsByOwner.TryGetValue(ownerExternalId, out var eBucket))
            {
                foreach (var (rid, e) in eBucket)
                {
                    if (!TryAdd(rid, Estimate(e), EstimateFloor(e), "events", e.ResourceExternalId, "event"))
                    {
                        continue;
                    }

                    current.Events.Add((rid, e));
                }
            }

            if (logsByOwner.TryGetValue(ownerExternalId, out var lBucket))
            {
                foreach (var (rid, l) in lBucket)
                {
                    if (!TryAdd(rid, Estimate(l), EstimateFloor(l), "logs", l.ResourceExternalId, "log"))
                    {
                        continue;
                    }

                    current.Logs.Add((rid, l));
                }
            }
        }

        foreach (var (rid, r) in ordered)
        {
            // Quarantined resources are skipped; their owned rows were already removed from the
            // buckets.
            if (quarantinedResources.Contains(r.ExternalId))
            {
                continue;
            }

            var est = Estimate(r);
            // Resources are checked only against the byte and row budget, never the quarantine
            // floor again, because the first pass already did that.
            if (!current.IsEmpty && !Fits(est))
            {
                Flush();
            }

            current.Resources.Add((rid, r));
            current.EstimatedBytes += est;

            AddOwnerRows(r.ExternalId);
        }

        // Rows owned by a resource that is not part of this segment (or by no resource at all)
        // are shipped after every in-group owner's rows. Rows of quarantined resources were
        // already removed from the buckets above.
        EmitOrphans(attrsByOwner, inGroup, (rid, a) =>
        {
            if (TryAdd(rid, Estimate(a), EstimateFloor(a), "attributes", a.ResourceExternalId, "attribute"))
            {
                current.Attributes.Add((rid, a));
            }
        });
        EmitOrphans(metricsByOwner, inGroup, (rid, m) =>
        {
            if (TryAdd(rid, Estimate(m), EstimateFloor(m), "metrics", m.ResourceExternalId, "metric"))
            {
                current.Metrics.Add((rid, m));
            }
        });
        EmitOrphans(eventsByOwner, inGroup, (rid, e) =>
        {
            if (TryAdd(rid, Estimate(e), EstimateFloor(e), "events", e.ResourceExternalId, "event"))
            {
                current.Events.Add((rid, e));
            }
        });
        EmitOrphans(logsByOwner, inGroup, (rid, l) =>
        {
            if (TryAdd(rid, Estimate(l), EstimateFloor(l), "logs", l.ResourceExternalId, "log"))
            {
                current.Logs.Add((rid, l));
            }
        });

        // Ships the last partial part; Flush ignores an empty part, so empty input gives no parts.
        Flush();

        return result;
    }

    /// <summary>
    /// Emits every row whose owner is empty or not one of this segment's resources.
    /// </summary>
    private static void EmitOrphans<T>(
        Dictionary<string, List<(long RowId, T Row)>> byOwner,
        HashSet<string> inGroup,
        Action<long, T> emit)
    {
        foreach (var (owner, bucket) in byOwner)
        {
            // The empty key is always an orphan even if some resource had an empty external id.
            if (owner.Length > 0 && inGroup.Contains(owner))
            {
                continue;
            }

            foreach (var (rid, row) in bucket)
            {
                emit(rid, row);
            }
        }
    }

    private static void QuarantineOwnedBy<T>(
        Dictionary<string, List<(long RowId, T Row)>> byOwner,
        HashSet<string> quarantinedResources,
        string table,
        string kind,
        UploadSplit result,
        Func<T, string?> ownerOf,
        Func<T, long> estimate)
    {
        // Buckets are removed while iterating quarantinedResources, not byOwner, so the dictionary
        // is never changed during its own enumeration.
        foreach (var owner in quarantinedResources)
        {
            if (!byOwner.TryGetValue(owner, out var bucket))
            {
                continue;
            }

            foreach (var entry in bucket)
            {
                result.Quarantined.Add(new QuarantinedRow(entry.RowId, table, ownerOf(entry.Row), estimate(entry.Row), kind));
            }

            byOwner.Remove(owner);
        }
    }

    private static Dictionary<string, List<(long RowId, T Row)>> Bucket<T>(
        IReadOnlyList<(long RowId, T Row)> rows, Func<(long RowId, T Row), string?> key)
    {
        // Case-insensitive to match inGroup and quarantinedResources; "A1" and "a1" share one
        // bucket.
        var dict = new Dictionary<string, List<(long RowId, T Row)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in rows)
        {
            var k = key(entry) ?? "";
            if (!dict.TryGetValue(k, out var bucket))
            {
                dict[k] = bucket = [];
            }

            bucket.Add(entry);
        }

        return dict;
    }

    /// <summary>
    /// Depth-first pre-order from roots, so every parent is emitted before its children and
    /// siblings keep input order because they are pushed in reverse.
    /// </summary>
    private static List<(long RowId, Resource Row)> TopologicalOrder(
        IReadOnlyList<(long RowId, Resource Row)> resources, HashSet<string> inGroup)
    {
        var childrenByParent =
            new Dictionary<string, List<(long RowId, Resource Row)>>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<(long RowId, Resource Row)>();

        foreach (var entry in resources)
        {
            var parent = entry.Row.ParentExternalId;
            // A parent outside the segment makes the resource a root, so it is not held back
            // waiting for a parent that never comes.
            if (!string.IsNullOrEmpty(parent) && inGroup.Contains(parent))
            {
                if (!childrenByParent.TryGetValue(parent!, out var bucket))
                {
                    childrenByParent[parent!] = bucket = [];
                }

                bucket.Add(entry);
            }
            else
            {
                roots.Add(entry);
            }
        }

        var emitted = new List<(long RowId, Resource Row)>(resources.Count);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<(long RowId, Resource Row)>();
        for (var i = roots.Count - 1; i >= 0; i--)
        {
            stack.Push(roots[i]);
        }

        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            // Duplicate external ids are emitted once; later duplicates are dropped from the order
            // and so never uploaded.
            if (!visited.Add(cur.Row.ExternalId))
            {
                continue;
            }

            emitted.Add(cur);
            if (!childrenByParent.TryGetValue(cur.Row.ExternalId, out var kids))
            {
                continue;
            }

            for (var i = kids.Count - 1; i >= 0; i--)
            {
                stack.Push(kids[i]);
            }
        }

        // Resources in a parent cycle not reachable from any root would otherwise be dropped.
        foreach (var entry in resources)
        {
            if (visited.Add(entry.Row.ExternalId))
            {
                emitted.Add(entry);
            }
        }

        return emitted;
    }
}

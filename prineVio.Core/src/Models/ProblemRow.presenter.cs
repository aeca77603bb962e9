using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>Builds the triage worklist rows.</summary>
public static partial class ProblemRowPresenter
{
    /// <summary>The action verb used when a rule names none.</summary>
    public const string FallbackActionVerb = "Review";

    /// <summary>
    /// Builds the worklist from the current finding snapshot, one row per <c>(occurrence key, scope)</c>.
    /// </summary>
    /// <param name="findings">Snapshot of every open finding.</param>
    /// <param name="verbFor">Resolver from an occurrence key to its rule's action verb, <see langword="null"/> when the rule names none.</param>
    public static IReadOnlyList<ProblemRow> Build(IEnumerable<FindingSnapshot> findings, RuleVerbLookup? verbFor = null)
    {
        ArgumentNullException.ThrowIfNull(findings);

        // One bucket per (occurrence key, scope).
        var buckets = new Dictionary<(string CheckTypeKey, string? ScopeId), List<FindingSnapshot>>();
        foreach (var finding in findings)
        {
            var key = (finding.CheckTypeKey, finding.ScopeId);
            if (!buckets.TryGetValue(key, out var bucket))
                buckets[key] = bucket = [];
            bucket.Add(finding);
        }

        var rows = new List<ProblemRow>(buckets.Count);
        foreach (var bucket in buckets.Values)
        {
            var status = FindingStatus.Healthy;
            // MaxValue is only a seed; buckets are never empty, so at least one finding always
            // replaces it.
            var oldest = DateTime.MaxValue;
            foreach (var finding in bucket)
            {
                // Status is folded from Healthy upward, so a bucket whose findings all map to
                // Healthy stays Healthy.
                status = FindingStatuses.Worst(status, FindingStatuses.OfSeverity(finding.SeverityBand));
                if (finding.OccurredUtc < oldest)
                    oldest = finding.OccurredUtc;
            }

            // The title, key and scope name come from the first finding added, in input order, not
            // from the oldest one.
            var representative = bucket[0];
            rows.Add(new ProblemRow(
                representative.CheckTypeKey,
                representative.Title,
                status,
                bucket.Count,
                representative.ScopeId,
                representative.ScopeName,
                oldest,
                VerbFor(verbFor?.Invoke(representative.CheckTypeKey), status)));
        }
        // The dictionary's enumeration order is not relied on; the reading order sorts the rows
        // afresh.
        return InReadingOrder(rows);
    }

    /// <summary>
    /// The triage worklist from the server-side grouped counts, one row per <c>(occurrence key, scope)</c>.
    /// </summary>
    /// <param name="groups">Open findings folded per group, with the metadata of the oldest row in each group.</param>
    /// <param name="verbFor">Resolver from an occurrence key to its rule's action verb, <see langword="null"/> when the rule names none.</param>
    public static IReadOnlyList<ProblemRow> FromGroupedCounts(IEnumerable<ProblemGroupCount> groups, RuleVerbLookup? verbFor = null)
    {
        ArgumentNullException.ThrowIfNull(groups);

        // One row per (key, scope); later groups fold into the existing row.
        var buckets = new Dictionary<(string CheckTypeKey, string? ScopeId), ProblemRow>();
        foreach (var group in groups)
        {
            // Invariant culture keeps the numeric reference id free of culture-specific
            // formatting, so the key matches the one built for snapshots.
            var key = FindingSnapshots.KeyFor(group.Source, group.ReferenceId?.ToString(System.Globalization.CultureInfo.InvariantCulture), group.EventTypeId);
            var status = FindingStatuses.OfSeverity(group.SeverityBand);
            var verb = verbFor?.Invoke(key);
            var title = FindingSnapshots.TitleOr(group.RepresentativeTitle, group.EventTypeName);
            // The server may send several groups for one (key, scope), for example one per
            // severity band, so they are merged here.
            if (buckets.TryGetValue((key, group.ScopeId), out var bucket))
            {
                // The verb is recomputed from the merged status, because a merge can move the row
                // into a status that offers an action.
                var merged = FindingStatuses.Worst(bucket.Status, status);
                // Title and scope name are kept from the first group; only status, count, oldest
                // time and verb are merged.
                buckets[(key, group.ScopeId)] = bucket with
                {
                    Status = merged,
                    Count = bucket.Count + group.Count,
                    OldestOccurrenceUtc = group.OldestOccurrenceUtc < bucket.OldestOccurrenceUtc
                        ? group.OldestOccurrenceUtc
                        : bucket.OldestOccurrenceUtc,
                    ActionVerb = VerbFor(verb, merged),
                };
            }
            else
            {
                buckets[(key, group.ScopeId)] = new ProblemRow(
                    key,
                    title,
                    status,
                    group.Count,
                    group.ScopeId,
                    group.ScopeName,
                    group.OldestOccurrenceUtc,
                    VerbFor(verb, status));
            }
        }
        // Bucket values are re-sorted, so the order of the incoming groups never shows through.
        return InReadingOrder(buckets.Values);
    }

    /// <summary>Verb only for rows that will be acted on: rows whose status offers no action never carry one.</summary>
    private static string? VerbFor(string? verb, FindingStatus status) =>
        FindingStatuses.OffersAction(status) ? FindingStatement.ResolveVerb(verb) : null;

    /// <summary>Rows ordered by status, worst first, then by count, largest first.</summary>
    private static IReadOnlyList<ProblemRow> InReadingOrder(IEnumerable<ProblemRow> rows) =>
        rows.OrderByDescending(r => r.Status).ThenByDescending(r => r.Count).ToList();
}

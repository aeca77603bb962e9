namespace prineVio.Checks.Advanced;

/// <summary>
/// The tuning knobs behind the index maintenance decision.
/// </summary>
/// <remarks>
/// The thresholds follow Microsoft's guidance: above ~30% fragmentation reorganisation is worthwhile, above ~70% a
/// rebuild is warranted, and fragmentation below 5–10% is noise. The page floor is the one judgement call — Microsoft
/// itself says maintenance is unnecessary for an index under 1,000 pages.
/// </remarks>
public sealed record IndexDecisionPolicy
{
    /// <summary>Fragmentation above which <c>REORGANIZE</c> pays for itself. Microsoft's "more than 30%".</summary>
    public double ReorganizeAbovePercent { get; init; } = 30;

    /// <summary>Fragmentation above which a <c>REBUILD</c> is warranted. Microsoft's "more than 70%".</summary>
    public double RebuildAbovePercent { get; init; } = 70;

    /// <summary>
    /// At or below this, fragmentation is usually noise and the work is counter-productive. Microsoft: an index under
    /// 1,000 pages does not benefit from reorganising or rebuilding.
    /// </summary>
    public double MinPageCount { get; init; } = 1_000;

    /// <summary>
    /// Above this, an index is too large to maintain automatically, so it is left for someone to schedule.
    /// </summary>
    public double? MaxPageCount { get; init; }

    /// <summary>
    /// Below this average page fullness, a fragmented index is rebuilt even inside the <c>REORGANIZE</c> band, because
    /// reorganising reorders pages but does not re-pack them — a rebuild is the only thing that recovers the space.
    /// Ignored below <see cref="MinPageCountForFullnessRebuild"/>, since fullness is noise on a small index.
    /// </summary>
    public double RebuildBelowPageFullnessPercent { get; init; } = 60;

    /// <summary>The page floor for the fullness rule — fullness is noise on a small index. Higher than <see cref="MinPageCount"/>, which is about whether fragmentation matters at all, whereas this is about whether a compaction rebuild is worth the I/O.</summary>
    public double MinPageCountForFullnessRebuild { get; init; } = 10_000;

    /// <summary>
    /// A single shared instance; callers that need other thresholds build their own with init
    /// setters.
    /// </summary>
    public static IndexDecisionPolicy Default { get; } = new();
}

/// <summary>
/// The recommendation for one fragmented index, with the reasons spelled out so the finding can show its working
/// rather than asserting a conclusion.
/// </summary>
public sealed record IndexDecisionResult
{
    /// <summary>What to do about the index.</summary>
    public required IndexAction Action { get; init; }

    /// <summary>What the finding says where a person reads it — names the figures in English and the reasoning.</summary>
    public required string Reason { get; init; }

    /// <summary>The supporting figures, kept separate from <see cref="Reason"/>.</summary>
    public IReadOnlyList<string> Findings { get; init; } = [];

    /// <summary>Whether <see cref="Action"/> was chosen by low page fullness rather than fragmentation.</summary>
    public bool DrivenByPageFullness { get; init; }
}

/// <summary>
/// Decides what to do about a fragmented index.
///
/// Keeping the decision in one place means the reorganise and rebuild branches cannot drift apart. A caller that
/// needs to tune the thresholds passes an <see cref="IndexDecisionPolicy"/> rather than duplicating the decision.
/// </summary>
public static class IndexMaintenanceDecision
{
    public static IndexDecisionResult Decide(
        double? fragmentationPercent,
        double? pageCount,
        double? pageFullnessPercent = null,
        bool? allowPageLocks = null,
        bool isDisabled = false,
        IndexDecisionPolicy? policy = null)
    {
        // A null policy falls back to the shared default instance; the record is init-only, so
        // sharing it is harmless.
        policy ??= IndexDecisionPolicy.Default;
        List<string> findings = [];

        // Tested first, so a disabled index is skipped even when its fragmentation or size is
        // unknown.
        if (isDisabled)
        {
            // Not "skip it for now" — leaving it exactly as we found it, which is the only safe position.
            return new IndexDecisionResult
            {
                Action = IndexAction.Skip,
                Reason = "This index is disabled, so it is left alone. Rebuilding a disabled index silently"
                    + " brings it back into use, which is a change we will not make on your behalf.",
            };
        }

        // Asked before the measurements, on purpose: missing evidence and measured evidence are different findings.
        if (fragmentationPercent is null || pageCount is null)
        {
            // These results carry no Findings, since there are no figures to show.
            return new IndexDecisionResult
            {
                Action = IndexAction.None,
                Reason = fragmentationPercent is null
                    ? "We have not measured this index's fragmentation yet."
                    : "We have not measured this index's size yet.",
            };
        }

        double fragmentation = fragmentationPercent.Value;
        double pages = pageCount.Value;
        findings.Add($"Fragmentation: {fragmentation:N1}%");
        // Pages are 8 KB, so pages * 8 / 1024 is MB; 1,000 pages shows as 8 MB.
        findings.Add($"Size: {pages:N0} pages ({pages * 8 / 1024:N0} MB)");
        if (pageFullnessPercent is double fullness)
        {
            findings.Add($"Page fullness: {fullness:N1}%");
        }

        // Inclusive: an index of exactly MinPageCount pages is treated as too small. This is
        // tested before MaxPageCount, so a policy whose ceiling sits below the floor still answers
        // None for small indexes.
        if (pages <= policy.MinPageCount)
        {
            return new IndexDecisionResult
            {
                Action = IndexAction.None,
                Findings = findings,
                Reason = $"At {pages:N0} pages this index is too small for fragmentation to cost "
                    + $"more than the maintenance would (we act above {policy.MinPageCount:N0}).",
            };
        }

        // Above the ceiling we still report the problem — concluding "too large to maintain automatically" is itself the
        // finding.
        if (policy.MaxPageCount is double maxPageCount && pages > maxPageCount)
        {
            return new IndexDecisionResult
            {
                Action = IndexAction.Skip,
                Findings = findings,
                Reason = $"At {pages:N0} pages this index is above the {maxPageCount:N0}-page limit set for "
                    + "automatic maintenance, so it is left for you to schedule.",
            };
        }

        // Only an explicit OFF counts; when the setting is not known, the index is handled the traditional way.
        bool pageLocksDisabled = allowPageLocks == false;

        // Order matters: the rebuild threshold is tested before the fullness and reorganise rules,
        // so a heavily fragmented index reports fragmentation as its reason, not fullness, and
        // DrivenByPageFullness stays false.
        if (fragmentation > policy.RebuildAbovePercent)
        {
            return new IndexDecisionResult
            {
                Action = IndexAction.Rebuild,
                Reason = $"Fragmentation is {fragmentation:N1}%, above the {policy.RebuildAbovePercent:N0}% "
                    + "point where rebuilding is worth its cost.",
                Findings = findings,
            };
        }

        // A fullness rebuild needs all three: a measured fullness, fullness below the floor, and
        // at least MinPageCountForFullnessRebuild pages. With defaults, 12,000 pages at 55% full
        // and 20% fragmentation rebuilds; 5,000 pages at the same figures falls through to the
        // fragmentation rules.
        if (pageFullnessPercent is double pageFullness
            && pageFullness < policy.RebuildBelowPageFullnessPercent
            && pages >= policy.MinPageCountForFullnessRebuild)
        {
            return new IndexDecisionResult
            {
                Action = IndexAction.Rebuild,
                DrivenByPageFullness = true,
                Reason = $"Pages are only {pageFullness:N1}% full (we rebuild below {policy.RebuildBelowPageFullnessPercent:N0}%). "
                    + "Reorganising reorders pages but does not re-pack them, so only a rebuild recovers the wasted "
                    + "space — which is read into memory on every query that touches this index.",
                Findings = findings,
            };
        }

        // The comparisons are strict: exactly 30% gives None and exactly 70% gives Reorganize
        // under the defaults.
        if (fragmentation > policy.ReorganizeAbovePercent)
        {
            // REORGANIZE requires page locks; on an index with ALLOW_PAGE_LOCKS = OFF it fails with error 2552, so a
            // maintenance script that blindly reorganised here would error on the very index it had just chosen. The
            // check already reports the setting itself, so blame is allocated once — here we only say what that
            // combination changes about the decision.
            return new IndexDecisionResult
            {
                Action = pageLocksDisabled ? IndexAction.Rebuild : IndexAction.Reorganize,
                Findings = findings,
                Reason = pageLocksDisabled
                    ? $"Fragmentation is {fragmentation:N1}%, which reorganising would normally "
                        + "handle — but this index has ALLOW_PAGE_LOCKS = OFF, and reorganising such an index fails "
                        + "with error 2552. Rebuilding instead."
                    : $"Fragmentation is {fragmentation:N1}%, above the {policy.ReorganizeAbovePercent:N0}% "
                        + "point where reorganising is worthwhile and below the level that justifies a full rebuild.",
            };
        }

        // Also reached when fragmentation is low but the fullness rule did not apply, so the
        // reason names only fragmentation.
        return new IndexDecisionResult
        {
            Action = IndexAction.None,
            Findings = findings,
            Reason = $"Fragmentation is {fragmentation:N1}%, below the {policy.ReorganizeAbovePercent:N0}% "
                + "point where maintenance pays for itself.",
        };
    }
}

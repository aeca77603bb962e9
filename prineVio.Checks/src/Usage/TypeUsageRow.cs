using System.Collections.Generic;
using prineVio.Contracts;

namespace prineVio.Checks.Usage;

/// <summary>
/// One row of the summary board — a single metric or alert type with every supporting
/// count alongside it, so nothing about the classification is hidden.
/// </summary>
public sealed record TypeUsageRow
{
    /// <summary>Whether this row is for a metric type or an alert type.</summary>
    public required TypeUsageKind Kind { get; init; }

    /// <summary>The type's unique identifier (metric_type_uuid or alert_type_uuid), as declared.</summary>
    public required int TypeId { get; init; }

    /// <summary>The type's canonical name (known.metrics_types.type_name), as declared.</summary>
    public required string TypeName { get; init; }

    /// <summary>The type's display name (known.metrics_types / known.alert_types.type_display_name).</summary>
    public string? DisplayName { get; init; }

    /// <summary>The type's category (known.metrics_types.category_display_name; null for alert types).</summary>
    public string? Category { get; init; }

    /// <summary>The type's unit (known.metrics_types.unit_display_name; null for alert types).</summary>
    public string? Unit { get; init; }

    /// <summary>The type's stored data type (known.metrics_types / known.alert_types.data_type).</summary>
    public string? DataType { get; init; }

    /// <summary>Whether the type is active (known.metrics_types / known.alert_types.is_active; defaults to true).</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>The type's default retention period, in days (known.metrics_types.retention_days; metric types only).</summary>
    public int? RetentionDays { get; init; }

    /// <summary>How often the type's metrics are captured on the resource, in seconds (known.metrics_types.refresh_interval_seconds; metric types only).</summary>
    public int? RefreshIntervalSeconds { get; init; }

    /// <summary>The number of distinct collecting scripts that carry the type in their scripts.metrics.produces (metric types only).</summary>
    public int CollectingScriptCount { get; init; }

    /// <summary>The number of distinct scripts that carry the type in their scripts.metrics.requires (metric types only).</summary>
    public int RequiredByScriptCount { get; init; }

    /// <summary>The number of distinct alert_types rows that declare the metric type in checks.metric_type_hint_pairs (metric types only).</summary>
    public int AlertTypeCount { get; init; }

    /// <summary>The number of distinct check_procs that use the metric type on a hard required filter (metric types only).</summary>
    public int RequiredCheckCount { get; init; }

    /// <summary>The number of distinct check_procs that use the metric type on a soft optional filter (metric types only).</summary>
    public int OptionalCheckCount { get; init; }

    /// <summary>
    /// How observations of this metric type are compared (metric types only): the canned
    /// <c>comparison_rule_name</c> the type is declared with (<c>is.known_metrics.metric_types</c>)
    /// — one of <see cref="ComparisonRuleCatalog.RuleNames"/>, e.g. including <see cref="ComparisonRuleCatalog.IgnoreComparison"/> — or
    /// a custom comparison script, or no value at all.
    /// </summary>
    public string? CompareRule { get; init; }

    /// <summary>The known-data reason recorded for <see cref="CompareRule"/>, when the declared value carries one.</summary>
    public string? CompareRationale { get; init; }

    /// <summary>Alert types and check definitions only: the number of distinct resource_types the type is attached to in Known Data (<c>is.known_metrics.alert_types_by_resource_type</c> / <c>checks.alert_to_check</c>); 0 for metric types.</summary>
    public int AppliesToResourceTypeCount { get; init; }

    /// <summary>The canonical name the type <em>should</em> carry, derived from the Sentinel bible — <see langword="null"/> when it can't be derived (see <see cref="ComputedNameUnavailableReason"/>).</summary>
    public string? ComputedName { get; init; }

    /// <summary>Why <see cref="ComputedName"/> is <see langword="null"/>, when it is.</summary>
    public string? ComputedNameUnavailableReason { get; init; }

    /// <summary>Whether the declared name already matches what the bible says it should be; <see langword="null"/> when <see cref="ComputedName"/> is.</summary>
    public bool? NameMatchesHierarchy { get; init; }

    /// <summary><see langword="true"/> for a system/platform entity defined in the bible's <c>system/</c> packages (always registered, exempt from the namespace rule); refines <see cref="TypeUsage"/> so these aren't lumped in with genuinely unclassified rows.</summary>
    public bool IsSystem { get; init; }

    /// <summary>The usage verdict the checks disagree on for this name, or <see cref="DeclarationVerdict.Agreement"/>. Metric types only; alert types are single-source and always report Agreement.</summary>
    public required DeclarationVerdict Verdict { get; init; }

    /// <summary>For a DISAGREEMENT verdict, the names of the check definitions whose usage the declaration contradicts.</summary>
    public IReadOnlyList<string> DisagreeingCheckNames { get; init; } = [];

    /// <summary>True when more than one script in scripts.metrics.execution_paths produces the type (a genuine multi-writer) — modelled independently of an all-false agreeing declaration, per PRINCIPLES.md principle 20.</summary>
    public bool HasMultipleWriters { get; init; }

    /// <summary>True when the same script lists this type in produces AND acquisition_filters.</summary>
    public bool HasDualWrite { get; init; }

    /// <summary>True when the type is stored under a different data type than another type mapped onto the same result column.</summary>
    public bool HasSameColumnDifferentTypes { get; init; }

    /// <summary>True when nothing — production or Known Data — writes this type. Metric types only.</summary>
    public bool HasNoWriter { get; init; }

    /// <summary>True when known.metrics_types.retired is set for this type. Metric types only.</summary>
    public bool IsRetired { get; init; }

    /// <summary>True when this row describes a type referenced by an alert type or check definition, but absent from known.metrics_types.</summary>
    public bool IsMissing { get; init; }

    /// <summary>The alert type / check definition names referencing a missing type (empty for rows that exist).</summary>
    public IReadOnlyList<string> MissingReferrers { get; init; } = [];

    /// <summary>The canonical uuid this type was superseded by, when known.metrics_types_renames / known.metrics_types_aliases records one.</summary>
    public string? SupersededBy { get; init; }

    /// <summary>The single status label the display field carries: Active, Inactive, Retired, Superseded, or Missing. (metric and alert types; the implementation status column uses <see cref="GraphSpecifiedCheckRow.ImplementationStatusLabel"/> instead.)</summary>
    public string StatusLabel => IsMissing ? "Missing"
        : SupersededBy is { Length: > 0 } ? "Superseded"
        : Lifecycle switch
        {
            TypeLifecycle.Inactive => "Inactive",
            TypeLifecycle.Retired => "Retired",
            _ => "Active",
        };

    /// <summary>True when known.metric_types.is_frequently_used is set. Metric types only.</summary>
    public bool FrequentlyUsed { get; init; }

    /// <summary>The number of resource-type default profiles (<c>is.metrics.default_set_metric_types</c>) this type is listed as a <em>core</em> activation metric in — a contract: when the type is revoked that default is retired (metric types only).</summary>
    public int ResourceDefaultSeedCount { get; init; }

    /// <summary>The number of resource-type default profiles (<c>is.metrics.default_set_metric_matches</c>) this type is listed as a regex <em>match</em> candidate in — practice: we curated it onto the default set, but it isn't a dependency of the profile core, so it may be removed (metric types only).</summary>
    public int ResourceDefaultMatchCount { get; init; }

    /// <summary>One-word lifecycle label honouring coalescing: missing takes precedence, then retired over active/inactive. Metric and alert types.</summary>
    public TypeLifecycle Lifecycle => IsMissing ? TypeLifecycle.Missing
        : IsRetired ? TypeLifecycle.Retired
        : IsActive ? TypeLifecycle.Active
        : TypeLifecycle.Inactive;

    /// <summary>Tri-state writer coverage: none / one / several. Metric types only.</summary>
    public WriterCoverage Writers => CollectingScriptCount switch
    {
        0 => WriterCoverage.None,
        1 => WriterCoverage.One,
        _ => WriterCoverage.Several,
    };

    /// <summary>The total consumer count shown on the board — alert types plus checks using this metric type. Metric types only.</summary>
    public int ConsumerCount => AlertTypeCount + RequiredCheckCount + OptionalCheckCount;

    /// <summary>True for a declared metric name whose data is either handled by the retention purge or not meant to be compared between checks. Metric types only.</summary>
    public bool OptedOutOfCompare => !ReferenceDataCache.IsComparableRule(CompareRule);

    /// <summary>The compact usage classification — see <see cref="TypeUsage"/>.</summary>
    public TypeUsage Usage
    {
        get
        {
            // Any consumer, screen flag or default-set listing counts as use regardless of
            // lifecycle, so a retired or inactive type still reports InUse when something
            // references it; only the comparison clause requires an active, non-retired metric.
            if (ConsumerCount > 0 || FrequentlyUsed || ResourceDefaultSeedCount > 0 || ResourceDefaultMatchCount > 0
                || (Kind == TypeUsageKind.Metric && IsActive && !IsRetired && !OptedOutOfCompare))
            {
                // InUse is checked before IsSystem, so a system type with any consumer shows as
                // InUse rather than Platform.
                return TypeUsage.InUse;
            }

            // Reached only with no consumers, no defaults and no comparison, so Platform separates
            // bible system entities from rows that genuinely look unused.
            if (IsSystem)
            {
                return TypeUsage.Platform;
            }

            // Only an agreeing or single-source verdict is firm enough to call the type unused;
            // any other verdict leaves the row Unknown rather than guessing.
            return Verdict is DeclarationVerdict.Agrees or DeclarationVerdict.NotApplicable
                ? TypeUsage.NotInUse
                : TypeUsage.Unknown;
        }
    }

    /// <summary>The evidence behind <see cref="Usage"/> = <see cref="TypeUsage.InUse"/>: alert / check counts and the comparison, resource-default, and frequently-used flags — empty otherwise.</summary>
    public IReadOnlyList<string> UsageEvidence
    {
        // The entries mirror the InUse conditions in Usage, so when Usage is InUse this list holds
        // at least one entry; RequiredByScriptCount feeds neither.
        get
        {
            // The list is rebuilt on every read; callers get a fresh list each time.
            List<string> evidence = [];

            // Singular for exactly one, so 1 gives "1 alert" and 3 gives "3 alerts".
            if (AlertTypeCount > 0) { evidence.Add($"{AlertTypeCount} alert{(AlertTypeCount == 1 ? "" : "s")}"); }

            // Required and optional checks are merged into one count; for example 2 required plus
            // 1 optional gives "3 checks".
            int checkCount = RequiredCheckCount + OptionalCheckCount;
            if (checkCount > 0) { evidence.Add($"{checkCount} check{(checkCount == 1 ? "" : "s")}"); }

            // Must stay identical to the comparison clause in Usage, or the evidence would
            // contradict the verdict.
            if (Kind == TypeUsageKind.Metric && IsActive && !IsRetired && !OptedOutOfCompare)
            {
                evidence.Add("comparison");
            }

            if (FrequentlyUsed) { evidence.Add("shown on screens"); }
            // Match candidates are listed before seeds; the board shows evidence in this order.
            if (ResourceDefaultMatchCount > 0) { evidence.Add($"resolves {ResourceDefaultMatchCount} default set{(ResourceDefaultMatchCount == 1 ? "" : "s")}"); }
            if (ResourceDefaultSeedCount > 0) { evidence.Add($"seeded by {ResourceDefaultSeedCount} default set{(ResourceDefaultSeedCount == 1 ? "" : "s")}"); }

            // Empty when no condition holds, which is exactly when Usage is not InUse.
            return evidence;
        }
    }

    /// <summary>True for a metric type that appears to be collected but isn't used for anything yet — a leanness pointer rather than a classification change.</summary>
    public bool IsCollectedButUnused =>
        IsActive && !IsRetired && !IsSystem
        && !FrequentlyUsed && ResourceDefaultSeedCount == 0 && ResourceDefaultMatchCount == 0
        && CollectingScriptCount > 0 && RequiredByScriptCount == 0 && ConsumerCount == 0
        && (Kind != TypeUsageKind.Metric || OptedOutOfCompare)
        && Verdict is DeclarationVerdict.Agrees or DeclarationVerdict.NotApplicable;
}

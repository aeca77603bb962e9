using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// The estate-wide issues picture — where an operator should look first — rolled up across the estate
/// (so unscoped, unlike the per-resource markers). Each Open Issue counts once under every active Source
/// its Problem is attributed to, so a fault both a Log entry and a Performance Alert one surfaces counts
/// under both — hence <see cref="OpenBySource"/> can sum above the raw Issue total. Firing alerts are
/// added to <see cref="OpenBySource"/> under "Alert", so it means "things that need looking at" across
/// both mechanisms.
/// </summary>
public sealed record EstateIssueSummary(
    /// <summary>Things needing attention, by Source code (Log/Alert/Unclassified), descending by count. A fault surfaced by both Logs and Performance Alerts is counted under both. Firing alerts join under "Alert".</summary>
    IReadOnlyDictionary<string, int> OpenBySource,
    /// <summary>Things needing attention, by highest-severity band (Critical/High/Warning/Informational/Unknown) — an Issue's own severity, or a firing alert's SeverityValue.</summary>
    IReadOnlyDictionary<string, int> OpenBySeverityBand,
    /// <summary>Things needing attention, grouped by Resource Type id; counts one per distinct affected resource in each.</summary>
    IReadOnlyDictionary<int, TypeIssueCount> ByResourceType);

/// <summary>Open-issue count, firing-alert count, and the worst band for one Resource Type.</summary>
public sealed record TypeIssueCount(int OpenCount, int FiringAlerts, [property: MaxLength(30)] string TopBand);

/// <summary>
/// One latest signal for an estate resource: a metric (MetricType) and its most recent non-null value
/// over the signals window — null when that metric has no value in the window.
/// </summary>
public sealed record SignalValue(int MetricTypeId, [property: MaxLength(200)] string Label, double? Value, [property: MaxLength(50)] string Unit);

/// <summary>
/// One estate resource for the estate-wide issues view: the resource, its per-type posture (the shared
/// <see cref="ResourceIssueCount"/>), and its latest signals — each a MetricType's newest non-null value in the window.
/// </summary>
public sealed record SignalRow(Resource Resource, ResourceIssueCount Issues, IReadOnlyList<SignalValue> Signals);

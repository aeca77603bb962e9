using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// One render-shaped row in a section of the findings list: an alert, a
/// finding, a thing nothing is collecting, or a piece of work — every list is
/// this one shape, differing only in the vocabulary its parts are drawn with.
///
/// <para>Carries display strings only: no URL, no CSS class, no icon. The
/// caller decides styling by branching on <c>Action</c> and picks its own row
/// ordering.</para>
/// </summary>
public sealed record FindingListRow
{
    /// <summary>
    /// The private constructor forces every row through Health, Work or NotCollected, which apply
    /// the per-kind field rules.
    /// </summary>
    private FindingListRow()
    {
    }

    [StringLength(200)]
    public string Id { get; private init; } = "";

    [StringLength(200)]
    public string Thing { get; private init; } = "";

    [StringLength(200)]
    public string? TypeName { get; private init; }

    public int Depth { get; private init; }

    public bool HasChildren { get; private init; }

    /// <summary>
    /// Null only on rows from Work or NotCollected; a health row always carries a status, including
    /// Ok.
    /// </summary>
    public FindingStatus? Status { get; private init; }

    [StringLength(200)]
    public string? WorkflowState { get; private init; }

    /// <summary>
    /// Holds the finding sentence on health rows but the waiting-on text on work rows.
    /// </summary>
    [StringLength(1000)]
    public string? Sentence { get; private init; }

    /// <summary>
    /// Holds how long a health row has been open, but the due date on work rows; the section's
    /// since-label says which.
    /// </summary>
    public DateTime? Since { get; private init; }

    [StringLength(200)]
    public string? SinceDetail { get; private init; }

    [StringLength(200)]
    public string? Verb { get; private init; }

    public RowActionShape Action { get; private init; }

    /// <summary>
    /// Only NotCollected forces this true; Health leaves it to the caller.
    /// </summary>
    public bool NotJudged { get; private init; }

    /// <summary>
    /// A row in an alert/finding list, for a resource with something recorded
    /// against it. <paramref name="sentence"/> is dropped for an Ok
    /// <paramref name="status"/>; <paramref name="verb"/> is kept only when
    /// <paramref name="status"/> offers an action.
    /// </summary>
    public static FindingListRow Health(
        string id,
        string thing,
        FindingStatus status,
        string? typeName = null,
        string? sentence = null,
        DateTime? since = null,
        string? sinceDetail = null,
        string? verb = null,
        int depth = 0,
        bool hasChildren = false,
        bool notJudged = false) => new()
    {
        Id = id,
        Thing = thing,
        TypeName = typeName,
        Depth = depth,
        HasChildren = hasChildren,
        Status = status,
        Sentence = status == FindingStatus.Ok ? null : sentence,
        Since = since,
        SinceDetail = sinceDetail,
        Verb = FindingStatuses.OffersAction(status) ? verb : null,
        Action = ShapeFor(status, verb),
        NotJudged = notJudged,
    };

    /// <summary>
    /// A row in the work list: what is asked of somebody with a
    /// <paramref name="workflowState"/> name, who it is waiting on, when it is
    /// due — and an action only when there is a verb to do next with it.
    /// </summary>
    public static FindingListRow Work(
        string id,
        string thing,
        string workflowState,
        string? typeName = null,
        string? waitingOn = null,
        DateTime? due = null,
        string? verb = null,
        int depth = 0,
        bool hasChildren = false)
    {
        // A work row is defined by its state name, so blank or whitespace is refused at
        // construction rather than drawn as an empty cell.
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowState);
        // Work rows never set Status, so ShapeFor is not used; any non-blank verb gives a
        // Secondary action, never Primary.
        return new()
        {
            Id = id,
            Thing = thing,
            TypeName = typeName,
            Depth = depth,
            HasChildren = hasChildren,
            WorkflowState = workflowState,
            Sentence = waitingOn,
            Since = due,
            Verb = verb,
            Action = string.IsNullOrWhiteSpace(verb) ? RowActionShape.None : RowActionShape.Secondary,
        };
    }

    /// <summary>
    /// A row for a thing nothing is collecting findings about — "not yet
    /// collected": treated as an unknown, never folded in with Ok.
    /// </summary>
    public static FindingListRow NotCollected(
        string id,
        string thing,
        string? typeName = null,
        int depth = 0,
        bool hasChildren = false) => new()
    {
        Id = id,
        Thing = thing,
        TypeName = typeName,
        Depth = depth,
        HasChildren = hasChildren,
        Status = null,
        Sentence = "Nothing is collecting this yet.",
        Action = RowActionShape.None,
        NotJudged = true,
    };

    /// <summary>
    /// Which <see cref="RowActionShape"/> a health row takes: a primary action
    /// for Fix now, a secondary one for every other status that offers an
    /// action, none at all when no action is offered or no verb is given.
    /// </summary>
    private static RowActionShape ShapeFor(FindingStatus status, string? verb) =>
        FindingStatuses.OffersAction(status) && !string.IsNullOrWhiteSpace(verb)
            ? (status == FindingStatus.FixNow ? RowActionShape.Primary : RowActionShape.Secondary)
            : RowActionShape.None;
}

/// <summary>A labelled run of <see cref="FindingListRow"/>s.</summary>
public sealed record FindingSection(
    FindingSectionKind Kind,
    [property: StringLength(200)] string? Label,
    [property: StringLength(200)] string? SinceLabel,
    IReadOnlyList<FindingListRow> Rows);

/// <summary>
/// The section shapes callers compose — alerts-then-findings, or a single flat
/// section for the work/plain lists — without ever constructing a
/// <see cref="FindingSection"/> themselves.
/// </summary>
public static class FindingsListPresenter
{
    /// <summary>
    /// Section headings for the alerts-then-findings shape; flat sections from Single carry no
    /// heading.
    /// </summary>
    public const string HappeningNow = "Happening now";
    public const string WorthChanging = "Worth changing";

    /// <summary>
    /// These since-labels are shared by Sections and SinceLabelFor, so both shapes name the same
    /// column identically.
    /// </summary>
    public const string AlertSinceLabel = "For";
    public const string FindingSinceLabel = "Known for";
    public const string WorkSinceLabel = "Due";
    public const string PlainSinceLabel = "Since";

    /// <summary>
    /// The two-section shape — alerts first, then findings — kept in one
    /// place instead of whichever order two call sites happened to write.
    /// Either list may be empty.
    /// </summary>
    public static IReadOnlyList<FindingSection> Sections(
        IReadOnlyList<FindingListRow> alerts,
        IReadOnlyList<FindingListRow> findings)
    {
        // Null lists are refused, while empty ones are kept so both sections are always returned,
        // in alerts-then-findings order.
        ArgumentNullException.ThrowIfNull(alerts);
        ArgumentNullException.ThrowIfNull(findings);
        return
        [
            new FindingSection(FindingSectionKind.Alerts, HappeningNow, AlertSinceLabel, alerts),
            new FindingSection(FindingSectionKind.Findings, WorthChanging, FindingSinceLabel, findings),
        ];
    }

    /// <summary>
    /// The flat shape — one unnamed section whose since-label follows
    /// <paramref name="kind"/>.
    /// </summary>
    public static IReadOnlyList<FindingSection> Single(
        IReadOnlyList<FindingListRow> rows,
        FindingSectionKind kind = FindingSectionKind.Plain)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Label is null because a flat list has no heading; the since-label still follows the
        // kind.
        return [new FindingSection(kind, Label: null, SinceLabelFor(kind), rows)];
    }

    /// <summary>The per-kind <see cref="FindingSection.SinceLabel"/> every row in its section takes.</summary>
    public static string SinceLabelFor(FindingSectionKind kind) => kind switch
    {
        FindingSectionKind.Alerts => AlertSinceLabel,
        FindingSectionKind.Findings => FindingSinceLabel,
        FindingSectionKind.Work => WorkSinceLabel,
        _ => PlainSinceLabel,
    };
}

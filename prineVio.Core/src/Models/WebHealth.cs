using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// Remove defaults to false, so an edit updates the override unless Remove is set explicitly.
/// </summary>
public sealed record CheckOverrideEdit(
    bool IsEnabled,
    double? WarningOverride,
    double? CriticalOverride,
    bool TriggerOnChange,
    int? MaxStalenessSeconds,
    Guid? ResourceGuid = null,
    bool Remove = false);

public sealed record WebCheckOverride(
    int CheckTypeId,
    bool IsEnabled,
    double? WarningOverride,
    double? CriticalOverride,
    bool TriggerOnChange,
    int? MaxStalenessSeconds);

public class CheckResultSummary
{
    public WebCheckType CheckType { get; set; } = new();

    public int OpenEventCount { get; set; }

    public ResourceEvent? LatestEvent { get; set; }

    public int AffectedResourceCount { get; set; }

    /// <summary>
    /// Most severe OPEN event's result class ("Critical" / "Warning"),
    /// or null when nothing is open.
    /// </summary>
    [StringLength(50)]
    public string? WorstOpenSeverity { get; set; }
}

/// <summary>
/// EvaluatedUtc stays null until the evaluator has reached its evaluate step for that check type.
/// </summary>
public sealed record CheckWatermark(
    int CheckTypeId,
    DateTime EnqueuedUtc,
    DateTime? EvaluatedUtc);

/// <summary>
/// The evaluator's progress, per check type.
/// </summary>
public sealed record CheckWatermarks : System.IEquatable<CheckWatermarks>
{
    private readonly IReadOnlyDictionary<int, CheckWatermark> _byCheckType;

    private CheckWatermarks(bool available, IReadOnlyDictionary<int, CheckWatermark> byCheckType)
    {
        Available = available;
        _byCheckType = byCheckType;
    }

    /// <summary>
    /// Nothing is known either way. Distinct from an empty result set,
    /// which means the cache is understood to be empty.
    /// </summary>
    public static CheckWatermarks Unavailable { get; } = new(false, new Dictionary<int, CheckWatermark>());

    public bool Available { get; }

    public IReadOnlyDictionary<int, CheckWatermark> ByCheckType => _byCheckType;

    /// <summary>
    /// Duplicate CheckTypeId values make ToDictionary throw, so callers must pass at most one
    /// watermark per check type.
    /// </summary>
    public static CheckWatermarks From(IEnumerable<CheckWatermark> watermarks)
        => new(true, watermarks.ToDictionary(w => w.CheckTypeId));

    public CheckWatermark? For(int checkTypeId)
        => ByCheckType.TryGetValue(checkTypeId, out var w) ? w : null;

    /// <summary>
    /// The latest an evaluator anywhere is known to have last run, across
    /// every check type. Null when the cache is understood to be empty.
    /// </summary>
    public DateTime? LastEnqueuedUtc => ByCheckType.Count == 0 ? null : ByCheckType.Values.Max(w => w.EnqueuedUtc);

    /// <summary>
    /// The latest any evaluator is known to have last reached its evaluate
    /// step. Null when the cache is understood to be empty.
    /// </summary>
    /// <param name="checkTypeIds">Restrict to these check types; null for all.</param>
    public DateTime? LastEvaluatedUtc(IReadOnlySet<int>? checkTypeIds = null)
        => ByCheckType.Values
            .Where(w => checkTypeIds is null || checkTypeIds.Contains(w.CheckTypeId))
            .Max(w => w.EvaluatedUtc);
}

/// <summary>
/// One pivoted row: an attribute compared across the selected instances,
/// each instance a column.
/// </summary>
public class WebAttributeRow
{
    public int AttributeTypeId { get; set; }

    [StringLength(300)] public string AttributeName { get; set; } = "";
    [StringLength(200)] public string DisplayName { get; set; } = "";

    // Where the attribute lives: the node (folder) path beneath the chosen
    // check type.
    [StringLength(1000)] public string NodePath { get; set; } = "";

    [MaxLength(50)] public string? DataType { get; set; }
    [MaxLength(50)] public string? Unit { get; set; }

    /// <summary>
    /// One entry per selected instance, left to right, in the same order as
    /// the comparison's Columns.
    /// </summary>
    public List<string?> Values { get; set; } = new();

    /// <summary>
    /// One entry per selected instance, left to right, in the same order as
    /// the comparison's Columns. Positions it doesn't cover read as
    /// <see cref="CompareCellState.Match"/>.
    /// </summary>
    public List<CompareCellState> CellStates { get; set; } = new();

    /// <summary>
    /// An index outside CellStates reads as Match, so an empty CellStates list makes every column
    /// agree.
    /// </summary>
    public CompareCellState StateAt(int column)
        => column >= 0 && column < CellStates.Count
            ? CellStates[column]
            : CompareCellState.Match;

    public DiffType DiffType { get; set; }
    /// <summary>
    /// Only ValuesOnly and Full count as differences, and RankAll rolls up only those rows.
    /// </summary>
    public bool IsDifferent => DiffType is DiffType.ValuesOnly or DiffType.Full;
}

public class WebCompareColumn
{
    public Guid ResourceGuid { get; set; }
    [StringLength(200)] public string Name { get; set; } = "";
    [StringLength(300)] public string ResourceTypeName { get; set; } = "";
}

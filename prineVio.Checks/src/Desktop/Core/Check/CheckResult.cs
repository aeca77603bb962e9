using System.Drawing;
using System.Linq;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace Desktop.Core.Check;

/// <summary>
/// Run-time state for one check evaluation.
/// </summary>
public class CheckResult
{
    // Null when no status has been set explicitly. This lets callers tell "no status
    // produced" apart from "status produced but identical to the severity-derived default".
    private string? _status;

    public CheckType    CheckType  { get; init; }
    public int          ResourceId { get; set; }
    public string       ResourceName { get; set; }
    public int          Severity   { get; set; } = -1;
    /// <summary>
    /// Returns the explicitly set status if there is one, otherwise derives it from Severity on
    /// every read, so later Severity changes still show. Assigning null brings back the derived
    /// value.
    /// </summary>
    public string       Status     { get => _status ?? SeverityLevels.FromScore(Severity); set => _status = value; }
    public int          Interval   { get; set; } = -1;
    public double       IntervalActiveMultiplier { get; set; } = -1.0;

    /// <summary>
    /// Human-readable summary of the outcome.
    /// </summary>
    public string       OutputText { get; private set; }

    /// <summary>
    /// Structured "what was found" payload. Null when none was supplied.
    /// </summary>
    public FindingEvidence? Evidence { get; set; }
    public string       OutputTooltip { get; set; }
    public Color?       Foreground { get; set; }
    public Color?       Background { get; set; }
    public string?      ObjectIdentifier { get; set; }
    public List<string> Findings { get; } = new();
    public string?      Script  { get; set; }
    public bool         Inactive { get; set; }
    public bool         IsError  { get; private set; }
    public DateTime     CreatedAt { get; init; } = DateTime.UtcNow;
    public object? OwningResult { get; set; }
    public List<AdvisorActionDetails> Actions { get; } = new();

    public CheckResult(CheckType checkType)
    {
        CheckType = checkType ?? throw new ArgumentNullException(nameof(checkType));
    }

    public void AddOutputText(string outputText)
    {
        OutputText = outputText;
    }

    public void AddFinding(string finding)
    {
        Findings.Add(finding);
    }

    /// <summary>
    /// Overwrites OutputText and Severity together with the flag. RemoveError clears only IsError
    /// and leaves the error text and severity in place.
    /// </summary>
    public void AddError(string outputText, int severity)
    {
        IsError    = true;
        OutputText = outputText;
        Severity   = severity;
    }

    public void RemoveError()
    {
        IsError = false;
    }

    /// <summary>
    /// Returns an empty string when AddOutputText and AddError were never called.
    /// </summary>
    public override string ToString() => OutputText ?? string.Empty;
}

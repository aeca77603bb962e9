namespace Compare.Core.Models;

/// <summary>How one column of a comparison's result is compared, with the rule's parameters and why.</summary>
public class ComparisonColumnRule
{
    public string ColumnName { get; set; } = "";
    public ColumnRuleType Rule { get; set; } = ColumnRuleType.NormalCompare;
    public List<string> Parameters { get; set; } = new();
    public string? Rationale { get; set; }
}

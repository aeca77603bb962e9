using Alvavan.Shared.Estate.Resources;

namespace Compare.Core.Models;

/// <summary>
/// One comparison of a job: a query run on every server (per database, in one named database or
/// once per server) and the rules for the columns of its result. Comparisons with the same
/// <see cref="Guid"/> are equal.
/// </summary>
public class Comparison
{
    public Guid Guid { get; set; }
    public string Name { get; set; } = "";
    public bool PerDatabase { get; set; }
    public string? NamedDatabase { get; set; }

    /// <summary>The query for every kind of server that <see cref="QueriesByServerType"/> does not name.</summary>
    public string? Query { get; set; }

    /// <summary>Queries for particular kinds of server, keyed by <see cref="ServerType.Name"/>.</summary>
    public Dictionary<string, string>? QueriesByServerType { get; set; }

    public List<ComparisonColumnRule> ColumnRules { get; set; } = new();

    /// <summary>The query to run on a kind of server; null when the comparison does not apply to it.</summary>
    public string? GetQueryForServerType(ServerType serverType) =>
        QueriesByServerType != null && QueriesByServerType.TryGetValue(serverType.Name, out string? query) ? query : Query;

    /// <summary>The columns that have the given rule, in the order of the rules.</summary>
    public List<string> GetColumnNames(ColumnRuleType ruleType) =>
        ColumnRules.Where(r => r.Rule == ruleType).Select(r => r.ColumnName).ToList();

    /// <summary>The rule for a column (names compared ignoring case), or null for plain comparison.</summary>
    public ComparisonColumnRule? GetComparisonRule(string columnName) =>
        ColumnRules.FirstOrDefault(r => string.Equals(r.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));

    public override bool Equals(object? obj) => obj is Comparison other && other.Guid == Guid;

    public override int GetHashCode() => Guid.GetHashCode();
}

/*
 * Builds a lookup from finding key to remediation verb out of server summary rows, keyed with
 * FindingSnapshots.KeyFor so lookups follow the same key scheme.
 */
using prineVio.Contracts;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// The Rule → verb lookup built from the server's problem-group summary rows.
/// </summary>
public static class RuleVerbSource
{
    public static RuleVerbLookup FromServerRows(IEnumerable<ApiProblemGroupCountDto> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Rows with a blank verb are skipped, and when two rows share a key the later row's
            // verb wins; unknown keys look up as null.
            if (!string.IsNullOrWhiteSpace(row.RemediationVerb))
                byKey[FindingSnapshots.KeyFor(row.Source, row.ReferenceId?.ToString(), row.EventTypeId)] = row.RemediationVerb!;
        }
        return new RuleVerbLookup(key => byKey.GetValueOrDefault(key));
    }
}

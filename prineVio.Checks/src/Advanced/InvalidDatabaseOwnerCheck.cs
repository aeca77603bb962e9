using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// A database whose recorded owner isn't a login that exists on the server — best-practice
/// hygiene: an orphaned owner reference can cause permission edge cases and complicate
/// ownership transfers, but has no direct performance impact by itself.
///
/// <para>
/// This is a <b>server-level</b> check, not a per-database one: both
/// <c>db.mssql.server_login</c> and <c>db.mssql.database</c> resources are children of the
/// server resource, so each invocation receives the whole server resource as its target and
/// compares every database's owner against the server's logins.
/// </para>
/// </summary>
public sealed class InvalidDatabaseOwnerCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_invalid_owner";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // The set is case-insensitive, so an owner whose letters differ only in case still counts
        // as an existing login.
        var liveLogins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var login in targetResource.ChildrenOfType("db.mssql.server_login"))
            liveLogins.Add(login.Name);

        // No login children at all means this isn't a server-level target or logins
        // weren't collected — don't flag every owner as invalid against an empty set.
        if (liveLogins.Count == 0)
            return results;

        foreach (var database in targetResource.ChildrenOfType("db.mssql.database"))
        {
            var owner = database.GetAttribute("db.mssql.database.owner_name");
            // Databases with no recorded owner are skipped, because they cannot be compared.
            if (string.IsNullOrEmpty(owner) || liveLogins.Contains(owner))
                continue;

            var name = database.Name;
            var result = new CheckResult(checkType)
            {
                ResourceId = database.ResourceId,
                ResourceName = name,
                ObjectIdentifier = database.FullPath,
                Severity = 20,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(0xF0, 0x54, 0x1E),
            };
            result.AddOutputText($"Database [{name}] has invalid owner '{owner}'.");
            result.AddFinding($"Database: [{name}]");
            result.AddFinding($"Current owner: {owner}");
            result.AddFinding($"Owner login does not exist on the server.");
            result.AddFinding("Recommended: reassign ownership to 'sa' or a valid login.");

            result.OutputTooltip =
                $"Database: [{name}]\r\n"
                + $"Owner: {owner}\r\n\r\n"
                + "An invalid owner can cause permission issues, backup failures, and "
                + "problems with cross-database operations.";

            // A closing bracket is doubled, so a database name containing "]" stays inside the
            // bracketed identifier.
            var escapedName = name.Replace("]", "]]");
            // The script always reassigns ownership to sa, which matches the recommendation text.
            result.Script = $"ALTER AUTHORIZATION ON DATABASE::[{escapedName}] TO [sa];\r\nGO\r\n";
            results.Add(result);
        }

        return results;
    }
}

using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Contracts;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags orphaned users — database principals whose SID no longer matches any server login.
/// </summary>
/// <remarks>
/// An orphaned user is left behind when a SQL login is dropped, recreated, or SQL Server is moved
/// or restored to a new instance that does not carry the old logins with their original SIDs. The
/// database user survives but maps to nothing: it has no working server-level login, yet the user,
/// its role memberships and any granted permissions are all still intact.
///
/// For each known user the script offers mapping the user to a login of the same name, commented
/// out because it only works when that login exists, followed by dropping the user. When no names
/// were recorded, the script lists the orphaned users instead.
/// </remarks>
public sealed class OrphanedUsersCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.orphaned_users";

    public IReadOnlyList<CheckResult> Run(
        CheckType checkType,
        IResourceNode serverResource,
        IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // A missing metric and a zero or negative count both return no result at all, not a
        // passing one.
        var count = targetResource.GetMetricInt("db.mssql.database.orphaned_user_count");
        if (count is null)
        {
            return results;
        }

        var orphaned = count.Value;
        if (orphaned <= 0)
        {
            return results;
        }

        var dbName        = targetResource.Name;
        // Closing brackets are doubled so the name stays inside the bracketed identifier in USE.
        var dbNameEscaped = dbName.Replace("]", "]]");

        var result = new CheckResult(checkType)
        {
            ResourceId       = targetResource.ResourceId,
            ResourceName     = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity         = Severity.Critical,
            Inactive         = false,
            Foreground       = Color.White,
            Background       = Color.FromArgb(240, 84, 30)
        };

        // Empty names are dropped, so the names listed can be fewer than the count.
        var userNames = GetOrphanedUserNames(targetResource);

        result.AddOutputText($"{orphaned} orphaned user(s) on [{dbName}].");
        result.AddFinding($"Orphaned users: {orphaned}");

        if (userNames.Count > 0)
        {
            result.AddFinding("Users: " + string.Join(", ", userNames));
        }

        result.AddFinding("Orphaned users have database-level permissions but no corresponding server login.");

        result.OutputTooltip =
            $"Database: [{dbName}]\r\n" +
            $"Orphaned users: {orphaned}\r\n\r\n" +
            $"These users may represent a security risk or indicate incomplete migration.";

        if (userNames.Count > 0)
        {
            var script = $"USE [{dbNameEscaped}];\r\nGO\r\n\r\n";

            foreach (var name in userNames)
            {
                // Brackets are doubled for the identifiers; in the comments, line breaks become
                // spaces so the name stays on the comment line.
                var safeName = name.Replace("]", "]]");
                var commentName = safeName.Replace("\r", " ").Replace("\n", " ");
                script += $"-- Fix orphaned user '{name.Replace("\r", " ").Replace("\n", " ")}'\r\n";
                script += $"-- Option 1: Map to existing login (if login exists)\r\n";
                // Left commented out because ALTER USER fails unless a login of the same name
                // exists; the DROP below runs as written.
                script += $"-- ALTER USER [{commentName}] WITH LOGIN = [{commentName}];\r\n";
                script += $"-- Option 2: Drop the orphaned user\r\n";
                script += $"DROP USER [{safeName}];\r\nGO\r\n\r\n";
            }

            result.Script = script;
        }
        else
        {
            // With no recorded names the script only queries for them, matching database SIDs that
            // have no server principal and leaving out the built-in principals.
            result.Script =
                $"USE [{dbNameEscaped}];\r\nGO\r\n" +
                $"-- List orphaned users:\r\n" +
                $"SELECT dp.name, dp.type_desc\r\n" +
                $"FROM sys.database_principals dp\r\n" +
                $"LEFT JOIN sys.server_principals sp ON dp.sid = sp.sid\r\n" +
                $"WHERE dp.type IN ('S','U') AND sp.sid IS NULL\r\n" +
                $"  AND dp.name NOT IN ('dbo','guest','INFORMATION_SCHEMA','sys');\r\n";
        }

        results.Add(result);
        return results;
    }

    private static List<string> GetOrphanedUserNames(IResourceNode database)
    {
        // Blank values are skipped so the script never emits an empty bracketed name.
        return database.GetAttributeValues("db.mssql.database.orphaned_user.name")
            .Where(v => !string.IsNullOrEmpty(v))
            .ToList();
    }
}

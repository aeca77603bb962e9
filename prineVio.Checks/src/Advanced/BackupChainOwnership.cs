using Desktop.Core.Check;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Which maintenance chain owns a backup check.
/// </summary>
public static class BackupChainOwnership
{
    /// <summary>
    /// The maintenance group that owns backup checks.
    /// </summary>
    public const string Group = "backup";

    /// <summary>
    /// Backup checks resolve their owner at the database level, whatever node the action targets.
    /// </summary>
    private const string DatabaseResourceType = "db.mssql.database";

    /// <summary>
    /// True when the backup chain should run the check whose action resource
    /// is <paramref name="actionTarget"/>.
    /// </summary>
    public static bool Resolve(IResourceNode actionTarget)
    {
        ArgumentNullException.ThrowIfNull(actionTarget);

        // Every backup check lives under a database. Resolve there even when
        // the action resource is something else.
        var database = AdvancedSqlContext.GetAncestorOfType(actionTarget, DatabaseResourceType);

        // With no database ancestor the backup chain never runs the check, even when maintenance
        // would otherwise be on.
        return database != null && MaintenanceEnablement.IsEnabled(database, Group);
    }
}

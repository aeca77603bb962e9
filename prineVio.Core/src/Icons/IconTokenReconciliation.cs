namespace prineVio.Core.Icons;

/// <summary>
/// One resource icon concept's agreement record. It holds the token the web surface uses today,
/// the icon the desktop surface uses today, and the single token both should use.
/// </summary>
/// <param name="Concept">The concept this row reconciles.</param>
/// <param name="WebTokenToday">The token the web surface currently uses for this concept.</param>
/// <param name="DesktopConceptToday">A description of the icon the desktop surface currently uses.</param>
/// <param name="AgreedToken">The single agreed token target.</param>
public sealed record ResourceIconReconciliation(
    ResourceIconConcept Concept,
    string WebTokenToday,
    string DesktopConceptToday,
    string AgreedToken);

/// <summary>
/// The canonical resource-type→icon concept map for the resource tree. Lookups use
/// <see cref="GetConcept"/>, which returns <see langword="null"/> for a type with no entry.
/// The caller then renders its generic fallback.
/// </summary>
public static class ResourceTypeIconTokens
{
    /// <summary>
    /// The concept for <paramref name="resourceTypeOtelName"/>. It walks up the dotted path until a
    /// type with an entry is found, e.g. <c>db.mssql.database.table</c> → <c>db.mssql.database</c>
    /// → <c>db.mssql</c>. It returns <see langword="null"/> when no ancestor has an entry.
    /// </summary>
    public static ResourceIconConcept? GetConcept(string resourceTypeOtelName)
    {
        // A null or empty name skips the loop and yields null.
        string? type = resourceTypeOtelName;
        while (!string.IsNullOrEmpty(type))
        {
            if (ExactConceptFor(type) is { } concept) return concept;
            int lastDot = type.LastIndexOf('.');
            // A dot at index 0 or no dot ends the walk, so ".x" never resolves to an empty parent.
            if (lastDot <= 0) break; // no further ancestor segment
            // Example: "db.mssql.database.table.column" has no entry, so the walk tries
            // "db.mssql.database.table" and gets Table.
            type = type[..lastDot];
        }
        return null;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive; "DB.MSSQL" finds no entry at any level.
    /// </summary>
    private static ResourceIconConcept? ExactConceptFor(string typeName) => typeName switch
    {
        // All four database-platform root types map to Server.
        "db.mssql" or "db.mysql" or "db.postgres" or "db.oracle" => ResourceIconConcept.Server,

        // Each level of the hierarchy gets its own concept.
        "db.mssql.database" => ResourceIconConcept.Database,
        "db.mssql.database.table" => ResourceIconConcept.Table,
        "db.mssql.database.table.index" => ResourceIconConcept.Index,

        "db.mssql.agent" => ResourceIconConcept.Agent,
        "db.mssql.agent.job" => ResourceIconConcept.Job,
        "db.mssql.agent.job.step" => ResourceIconConcept.JobStep,
        "db.mssql.agent.job.schedule" => ResourceIconConcept.Schedule,
        "db.mssql.agent.alert" => ResourceIconConcept.AgentAlert,
        "db.mssql.agent.operator" => ResourceIconConcept.Operator,

        // An availability_group node, its listener and its replica share one concept.
        "db.mssql.availability_group" or "db.mssql.availability_group.listener"
            or "db.mssql.availability_group.replica" => ResourceIconConcept.AvailabilityGroup,
        // .replica.database resolves to plain Database, NOT AvailabilityGroup.
        "db.mssql.availability_group.replica.database" => ResourceIconConcept.Database,

        "host.windows" or "host.linux" => ResourceIconConcept.Host,
        _ => null,
    };

    /// <summary>
    /// The reconciliation rows. They list, per concept, the token each surface uses today and
    /// the agreed token.
    /// </summary>
    public static IReadOnlyList<ResourceIconReconciliation> All { get; } =
    [
        new(ResourceIconConcept.Server, "storage", "a server/rack icon (Server_32.png)", "storage"),
        new(ResourceIconConcept.Table, "table_rows", "a grid/table icon (Table_32.png)", "table_rows"),
        new(ResourceIconConcept.Host, "computer", "a monitor icon (Remote_Desktop_32.png)", "computer"),
        new(ResourceIconConcept.Group, "folder", "a folder icon (Opened_Folder_32.png)", "folder"),
        new(ResourceIconConcept.Database, "table_chart", "a database-drum icon (Database_32.png)", "dns"),
        new(ResourceIconConcept.Index, "sort", "a hierarchy/tree icon (Tree_Structure_32.png)", "account_tree"),
        new(ResourceIconConcept.Agent, "smart_toy", "a gear/settings icon (Settings_32.png)", "smart_toy"),
        new(ResourceIconConcept.Job, "work", "a task-list icon (Todo_List_32.png)", "task"),
        new(ResourceIconConcept.JobStep, "stairs", "a checklist icon (Checklist_32.png)", "checklist_rtl"),
        new(ResourceIconConcept.Schedule, "schedule", "an hourglass icon (Hourglass_32.png)", "schedule"),
        new(ResourceIconConcept.AgentAlert, "smart_toy", "a bell/alarm icon (Fire_Alarm_32.png)", "notification_important"),
        new(ResourceIconConcept.Operator, "smart_toy", "a support-agent icon (Online_Support_32.png)", "support_agent"),
        new(ResourceIconConcept.AvailabilityGroup, "storage", "a sync/replication icon (Sync_32.png)", "sync_alt"),
        new(ResourceIconConcept.Generic, "circle", "a folder icon (Opened_Folder_32.png)", "help_outline"),
    ];
}

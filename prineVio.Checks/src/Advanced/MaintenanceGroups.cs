namespace prineVio.Checks.Advanced;

/// <summary>
/// The maintenance group a check's <c>MaintenanceGroup</c> names, gathering the vocabulary
/// both ends share.
/// </summary>
public static class MaintenanceGroups
{
    /// <summary>Index rebuild or reorganize.</summary>
    public const string Index = "index";

    /// <summary>Database backup, whatever the kind.</summary>
    public const string Backup = "backup";

    /// <summary>Database consistency check.</summary>
    public const string Integrity = "integrity";
}

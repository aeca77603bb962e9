namespace Desktop.Core.LocalCache.ReferenceData;

/// <summary>
/// Category values for the CheckType.CheckTypeCategory field.
/// These are the canonical values stored in the WelsaTec_CheckTypes table.
/// </summary>
public static class CheckTypeCategories
{
    /// <summary>System checks (time drift)</summary>
    public const int System = 1;

    /// <summary>Database checks (deprecated - use SqlServer, Oracle, PostgreSQL, MySQL)</summary>
    public const int Database = 2;

    /// <summary>Operating system checks (CPU, disk, NICs)</summary>
    public const int OS = 3;

    /// <summary>Cloud checks (cost advisor)</summary>
    public const int Cloud = 4;

    /// <summary>Microsoft SQL Server checks</summary>
    public const int SqlServer = 5;

    /// <summary>Oracle Database checks</summary>
    public const int Oracle = 6;

    /// <summary>PostgreSQL checks</summary>
    public const int PostgreSQL = 7;

    /// <summary>MySQL/MariaDB checks</summary>
    public const int MySQL = 8;

    /// <summary>Vehicle checks</summary>
    public const int Vehicle = 9;

    /// <summary>
    /// Returns the human-readable name for a check type category.
    /// </summary>
    public static string GetCategoryName(int category)
    {
        // An unlisted value, e.g. 42, returns "Unknown (42)" instead of throwing.
        return category switch
        {
            System    => "System",
            Database  => "Database",
            OS        => "Operating System",
            Cloud     => "Cloud",
            SqlServer => "SQL Server",
            Oracle    => "Oracle",
            PostgreSQL => "PostgreSQL",
            MySQL     => "MySQL",
            Vehicle   => "Vehicle",
            _         => $"Unknown ({category})"
        };
    }

    /// <summary>
    /// Returns the resource type string for a check type category.
    /// Used for database connection scripts (WelsaTec_DatabaseConnection.resource_type).
    /// </summary>
    public static string GetResourceTypeName(int category)
    {
        // Only the four specific DBMS categories map to a resource type. System, the generic
        // Database value, OS, Cloud, Vehicle and unlisted values all return "unknown".
        return category switch
        {
            SqlServer  => "db.mssql",
            Oracle     => "db.oracle",
            PostgreSQL => "db.postgres",
            MySQL      => "db.mysql",
            _          => "unknown"
        };
    }
}

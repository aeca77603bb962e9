namespace prineVio.Collector.Core.Change;

/// <summary>
/// The set of SQL Server audit action groups this collector's own change-feed
/// audit is authored around, and the T-SQL each install/remove operation uses.
/// These are standard SQL Server audit action groups.
/// </summary>
public static class ChangeAuditDefinition
{
    /// <summary>
    /// The COMPLETE set of action groups this collector's OWN definition is
    /// authored around and recognises as something this collector put there,
    /// including <see cref="NoLongerDesiredActionGroups"/>.
    /// <see cref="DesiredActionGroups"/> is this set minus those.
    /// </summary>
    public static IReadOnlySet<string> AllAuthoredActionGroups { get; } =
        new HashSet<string>(new[]
        {
            // Principal / role / permission (server + database scope).
            "SERVER_PRINCIPAL_CHANGE_GROUP",
            "SERVER_ROLE_MEMBER_CHANGE_GROUP",
            "SERVER_PERMISSION_CHANGE_GROUP",
            "SERVER_OBJECT_PERMISSION_CHANGE_GROUP",
            "LOGIN_CHANGE_PASSWORD_GROUP",
            // Object and ownership governance.
            "SERVER_OBJECT_CHANGE_GROUP",
            "SERVER_OBJECT_OWNERSHIP_CHANGE_GROUP",
            "DATABASE_PRINCIPAL_CHANGE_GROUP",
            "DATABASE_ROLE_MEMBER_CHANGE_GROUP",
            "DATABASE_PERMISSION_CHANGE_GROUP",
            "SCHEMA_OBJECT_PERMISSION_CHANGE_GROUP",
            "DATABASE_OWNERSHIP_CHANGE_GROUP",
            "SCHEMA_OBJECT_OWNERSHIP_CHANGE_GROUP",
            // Database lifecycle (server-scope action group).
            "DATABASE_CHANGE_GROUP",
            // Still recognised as authored, but no longer desired — see
            // NoLongerDesiredActionGroups.
            "SERVER_OPERATION_GROUP",
            "DBCC_GROUP",
            // Audit lifecycle.
            "AUDIT_CHANGE_GROUP",
        }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Action groups a previous package version declared but this one no
    /// longer asks SQL Server to emit. Ownership still recognizes these names
    /// (<see cref="AllAuthoredActionGroups"/>); only
    /// <see cref="DesiredActionGroups"/> loses them.
    /// </summary>
    private static readonly IReadOnlySet<string> NoLongerDesiredActionGroups =
        new HashSet<string>(new[]
        {
            "SERVER_OPERATION_GROUP",
            "DBCC_GROUP",
        }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The action groups this collector's CURRENT definition asks SQL Server to
    /// emit — <see cref="AllAuthoredActionGroups"/> minus
    /// <see cref="NoLongerDesiredActionGroups"/>. This is what
    /// <c>ChangeAuditInstaller.EnsureAsync</c> puts on a new specification.
    /// </summary>
    public static IReadOnlySet<string> DesiredActionGroups { get; } =
        new HashSet<string>(AllAuthoredActionGroups.Where(g => !NoLongerDesiredActionGroups.Contains(g)),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the server audit, if it does not exist yet, writing to files in
    /// <paramref name="logDirectory"/> (64 MB each, 8 rollover files) and
    /// continuing on failure. The audit is created disabled.
    /// </summary>
    public static string BuildCreateAuditSql(string auditName, string logDirectory)
    {
        // An empty directory is rejected here and not passed into FILEPATH.
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName);
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);

        // The IF NOT EXISTS guard makes this statement idempotent if another process creates the
        // audit between the read and this call.
        return
            $"IF NOT EXISTS (SELECT 1 FROM sys.server_audits WHERE name = N'{Escape(auditName)}')\r\n" +
            "BEGIN\r\n" +
            $"    CREATE SERVER AUDIT [{Escape(auditName)}]\r\n" +
            $"    TO FILE (\r\n" +
            $"        FILEPATH            = N'{Escape(logDirectory)}',\r\n" +
            $"        MAXSIZE             = 64 MB,\r\n" +
            $"        MAX_ROLLOVER_FILES  = 8,\r\n" +
            $"        RESERVE_DISK_SPACE  = OFF)\r\n" +
            $"    WITH (\r\n" +
            $"        QUEUE_DELAY         = 5000,\r\n" +
            $"        ON_FAILURE          = CONTINUE);\r\n" +
            "END";
    }

    /// <summary>
    /// Creates the server audit specification, if it does not exist yet, for
    /// <paramref name="auditName"/> with every group in
    /// <paramref name="actionGroups"/>, enabled.
    /// </summary>
    public static string BuildCreateSpecificationSql(
        string specificationName, string auditName, IReadOnlySet<string> actionGroups)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(specificationName);
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName);
        ArgumentNullException.ThrowIfNull(actionGroups);

        // Ordinal ordering gives the same statement text for the same set on every run.
        var addLines = string.Join(",\n    ",
            actionGroups.Order(StringComparer.Ordinal).Select(g => "ADD (" + g + ")"));

        return
            $"IF NOT EXISTS (SELECT 1 FROM sys.server_audit_specifications WHERE name = N'{Escape(specificationName)}')\r\n" +
            "BEGIN\r\n" +
            $"    CREATE SERVER AUDIT SPECIFICATION [{Escape(specificationName)}]\r\n" +
            $"    FOR SERVER AUDIT [{Escape(auditName)}]\r\n        {addLines}\r\n" +
            $"    WITH (STATE = ON);\r\n" +
            "END";
    }

    /// <summary>
    /// Brings an existing audit online through a standard
    /// <c>ALTER SERVER AUDIT ... WITH (STATE = ON)</c>.
    /// </summary>
    public static string BuildEnableAuditSql(string auditName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName);
        return "ALTER SERVER AUDIT [" + Escape(auditName) + "] WITH (STATE = ON);";
    }

    /// <summary>
    /// Brings an existing specification online through a standard
    /// <c>ALTER SERVER AUDIT SPECIFICATION ... WITH (STATE = ON)</c>.
    /// </summary>
    public static string BuildEnableSpecificationSql(string specificationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(specificationName);
        return "ALTER SERVER AUDIT SPECIFICATION [" + Escape(specificationName) + "] WITH (STATE = ON);";
    }

    /// <summary>
    /// Disables and drops the specification, if it exists. Must run before the
    /// audit is dropped.
    /// </summary>
    public static string BuildDropSpecificationSql(string specificationName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(specificationName);
        return
            $"IF EXISTS (SELECT 1 FROM sys.server_audit_specifications WHERE name = N'{Escape(specificationName)}')\r\n" +
            "BEGIN\r\n" +
            $"    ALTER SERVER AUDIT SPECIFICATION [{Escape(specificationName)}] WITH (STATE = OFF);\r\n" +
            $"    DROP SERVER AUDIT SPECIFICATION [{Escape(specificationName)}];\r\n" +
            "END";
    }

    /// <summary>
    /// Disables and drops the server audit, if it exists.
    /// </summary>
    public static string BuildDropAuditSql(string auditName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(auditName);
        return
            $"IF EXISTS (SELECT 1 FROM sys.server_audits WHERE name = N'{Escape(auditName)}')\r\n" +
            "BEGIN\r\n" +
            $"    ALTER SERVER AUDIT [{Escape(auditName)}] WITH (STATE = OFF);\r\n" +
            $"    DROP SERVER AUDIT [{Escape(auditName)}];\r\n" +
            "END";
    }

    /// <summary>
    /// Doubling ']' keeps bracketed identifiers closed, and doubling a quote keeps N'...' literals
    /// closed. Each call site uses only one of the two contexts, but both escapes are applied.
    /// </summary>
    private static string Escape(string identifier) => identifier.Replace("]", "]]").Replace("'", "''");
}

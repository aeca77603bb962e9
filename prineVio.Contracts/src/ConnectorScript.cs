namespace prineVio.Contracts;

/// <summary>A collection script as the cloud API delivers it.</summary>
public class ConnectorScript
{
    /// <summary>The scope segments of a record from a per-database script.</summary>
    public static IReadOnlyList<string> PerDatabaseScopeSegments { get; } = ["database"];

    public string ScriptId { get; set; } = "";
    public int ScriptTypeId { get; set; }
    /// <summary>The SQL (or shell command / WQL) the script runs when no variant applies.</summary>
    public string? Script { get; set; }
    /// <summary>The engine or host family it is written for: "mssql", "postgres", "mysql", "ssh", "wmi"...</summary>
    public string? ConnectorTypeName { get; set; }
    public bool IsActive { get; set; }
    public bool RunsOnCadence { get; set; }
    public bool IsDiscovery { get; set; }
    public bool IsChangeDriven { get; set; }
    public int Priority { get; set; }
    public int? TimeoutSeconds { get; set; }
    public int DeclaredIntervalSeconds { get; set; }
    public int? ReconciliationIntervalSeconds { get; set; }
    /// <summary>The resource type its rows describe, e.g. "db.mssql.database".</summary>
    public string? TargetResourceType { get; set; }
    /// <summary>The resource type it runs against, when that is not its target type.</summary>
    public string? ExecutionResourceType { get; set; }
    /// <summary>The widest scope (a <see cref="ChangeScopeNames"/> name) a change to what it reads invalidates.</summary>
    public string? InvalidationScope { get; set; }
    public bool RequiresPerTableExecution { get; set; }
    public ScriptChangeSource ChangeSource { get; set; }
    public List<string>? ChangeEventSubscriptions { get; set; }
    public List<RequiredPrivilege>? RequiredPrivileges { get; set; }
    public ScriptResultMapping? ResultMapping { get; set; }
    public List<ScriptQueryVariant>? QueryVariants { get; set; }

    public string? EffectiveExecutionResourceType => ExecutionResourceType ?? TargetResourceType;

    /// <summary>The declared invalidation scope, else the scope the execution resource type ends
    /// in ("db.mssql.database" gives "database"), else "instance".</summary>
    public string EffectiveInvalidationScope
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(InvalidationScope)) return InvalidationScope;
            var type = EffectiveExecutionResourceType ?? "";
            var last = type[(type.LastIndexOf('.') + 1)..];
            return ChangeScopeNames.Rank(last) >= 0 ? last : ChangeScopeNames.Instance;
        }
    }

    public bool HasChangeEventSubscriptions => ChangeEventSubscriptions is { Count: > 0 };

    public bool SubscribesToEvent(string eventName)
        => ChangeEventSubscriptions?.Contains(eventName, StringComparer.OrdinalIgnoreCase) == true;
}

namespace prineVio.Core.Types;

/// <summary>
/// Top-level human-readable category for a resource_type row, used in the payload wizard's
/// resource picker to let operators scope ahead on "what kind of resource is this rule about"
/// (type-then-object over single flat picker).
///
/// Reference-data methodology:
///   - int constants, not a CHECK-constrained table, so new WatchProtect versions adding
///     parent categories require only a code change here.
///   - Every consumer projects the category, never substitutes it for the underlying
///     resource_type_fk.
///
/// resource_type guid values are resolved by name in the loaders rather than hard-coded
/// here, since Type.guid is stable per install but the constants file is the wrong place
/// for embedded UUIDs that change between climber and hosted deployments.
/// </summary>
public static class ResourceTypeCategories
{
    /// <summary>
    /// Values are stored and compared as plain ints, so renumbering an existing constant changes
    /// what saved rows mean; add new categories with fresh numbers only.
    /// </summary>
    public const int Database = 1;
    public const int OperatingSystem = 2;
    public const int CloudPlatform = 3;
    public const int Vehicle = 4;
    public const int Network = 5;
    public const int Storage = 6;
    public const int Application = 7;
    public const int Container = 8;
    /// <summary>
    /// Kept as written; the value 9 is what persisted rows carry.
    /// </summary>
    public const int BelmeDexComponent = 9;
    public const int Logical = 10;
}

/// <summary>
/// Top-level human-readable category for a metric_type row, used in the Metric wizard panel
/// to scope the metric-type picker. Same reference-data methodology as
/// <see cref="ResourceTypeCategories"/>.
///
/// The Metric wizard picks (ObjectType + MetricType) ahead of the resource so operators
/// scope by metric category first; the resource list later filters by ObjectType.
/// </summary>
public static class MetricTypeCategories
{
    /// <summary>
    /// Numbering restarts at 1 per category class, so a value means nothing without knowing which
    /// class it came from.
    /// </summary>
    public const int SystemPerformance = 1;
    public const int DatabasePerformance = 2;
    public const int NetworkPerformance = 3;
    public const int ApplicationPerformance = 4;
    public const int CloudPerformance = 5;
}

/// <summary>
/// Top-level category for an attribute_type row (config / metadata attributes),
/// used by the form payload schema's <c>attributeTypes</c> catalog. Same
/// reference-data methodology as <see cref="ResourceTypeCategories"/>.
/// </summary>
public static class AttributeTypeCategories
{
    /// <summary>
    /// Nothing here reserves zero; an unset int field reads as 0 and matches no category.
    /// </summary>
    public const int SystemInfo = 1;
    public const int Licensing = 2;
    public const int Configuration = 3;
    public const int Security = 4;
    public const int CloudMetadata = 5;
    public const int CostData = 6;
}

/// <summary>
/// Top-level category for an event_type row, used by the Event wizard panel
/// (scoped by ObjectType + EventType) and the Action panel's event-entity
/// picker. Same reference-data methodology as <see cref="ResourceTypeCategories"/>.
/// </summary>
public static class EventTypeCategories
{
    /// <summary>
    /// New event categories go at the end with the next free number, leaving existing values
    /// untouched.
    /// </summary>
    public const int SystemEvents = 1;
    public const int DatabaseEvents = 2;
    public const int ExecutionEvents = 3;
    public const int WorkflowEvents = 4;
    public const int IntegrationEvents = 5;
    public const int CloudEvents = 6;
}

/// <summary>
/// Top-level category for a mapping_type row, used by the Mapping wizard panel's
/// source/target resource-type pickers. Same reference-data methodology as
/// <see cref="ResourceTypeCategories"/>.
/// </summary>
public static class MappingTypeCategories
{
    /// <summary>
    /// Used for both the source and target pickers, so one value describes the relationship, not a
    /// side.
    /// </summary>
    public const int Hierarchy = 1;
    public const int Dependency = 2;
    public const int DataFlow = 3;
    public const int Lifecycle = 4;
}

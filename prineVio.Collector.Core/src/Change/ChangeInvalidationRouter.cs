using prineVio.Contracts;

namespace prineVio.Collector.Core.Change;

/// <summary>
/// A request to refresh one script's catalogue from a change signal.
/// </summary>
public sealed record RefreshIntent(int ScriptTypeId, ChangeScope Scope, RefreshPriority Priority, string Reason);

/// <summary>
/// Matches normalised change signals to the catalogues they should trigger a refresh of.
///
/// <para>Pure, synchronous and side-effect free — it returns intents and lets the host enqueue
/// them, so this is unit-testable without a timer or a database.</para>
///
/// <para>Two matching routes exist.</para>
/// <list type="bullet">
///   <item>
///     <description>
///       The <b>system route</b> matches the signal's object type (or, for signals without one,
///       its event name) against a fixed table of <c>target_resource_type</c> values.
///     </description>
///   </item>
///   <item>
///     <description>
///       The <b>event route</b> honours a script's explicit subscription to the signal's
///       <c>source_event_name</c>.
///     </description>
///   </item>
/// </list>
/// </summary>
public sealed class ChangeInvalidationRouter
{
    /// <summary>
    /// Object type → the <c>target_resource_type</c> catalogues it invalidates. Some object types
    /// map to more than one resource type (TRIGGER), so the value is a collection.
    ///
    /// <para>Object types absent from this table route to nothing on the system route.</para>
    /// </summary>
    private static readonly Dictionary<string, string[]> ResourceTypesByObjectType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["USRTAB"] = ["db.mssql.database.table"],
        ["INDEX"] = ["db.mssql.database.table.index"],
        ["PROC"] = ["db.mssql.database.stored_procedure"],
        ["VIEW"] = ["db.mssql.database.view"],
        ["FUNCTION"] = ["db.mssql.database.function"],
        ["INLFUNC"] = ["db.mssql.database.function"],
        ["INLSCLFN"] = ["db.mssql.database.function"],
        ["TABFUNC"] = ["db.mssql.database.function"],
        // TRIGGER — a database trigger, a table trigger and a server trigger are different catalogues.
        ["TRIGGER"] = ["db.mssql.database.trigger", "db.mssql.database.table.trigger", "db.mssql.server_trigger"],
        ["SEQUENCE"] = ["db.mssql.database.sequence"],
        ["SCHEMA"] = ["db.mssql.database.schema"],
        ["SYNONYM"] = ["db.mssql.database.synonym"],
        ["DATABASE"] = ["db.mssql.database"],
    };

    /// <summary>
    /// <c>source_event_name</c> → catalogues, for signals that carry no <c>ObjectType</c>.
    /// </summary>
    private static readonly Dictionary<string, string[]> ResourceTypesByEventName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["database_file_size_change"] = ["db.mssql.database.file"],
        ["availability_replica_state_change"] = ["db.mssql.availability_group"],
        ["availability_replica_manager_state_change"] = ["db.mssql.availability_group"],
        ["availability_group_lease_expired"] = ["db.mssql.availability_group"],
    };

    /// <summary>The object types whose name is a table name.</summary>
    private static readonly HashSet<string> TableNamedObjectTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "USRTAB",
    };

    /// <summary>Every resource type the system route can touch.</summary>
    private static readonly string[] RoutableResourceTypes =
        [.. ResourceTypesByObjectType.Values.Concat(ResourceTypesByEventName.Values).SelectMany(v => v).Distinct(StringComparer.OrdinalIgnoreCase)];

    private readonly IReadOnlyList<ConnectorScript> _scripts;

    /// <summary>The object types the system route recognises.</summary>
    public static IReadOnlyCollection<string> RecognisedObjectTypes => ResourceTypesByObjectType.Keys;

    /// <summary>The signal names the system route recognises.</summary>
    public static IReadOnlyCollection<string> RecognisedEventNames => ResourceTypesByEventName.Keys;

    /// <summary>
    /// Whether any change signal <i>could</i> drive this script: it subscribes to named events, or
    /// its <c>target_resource_type</c> is covered by a routable resource type.
    /// </summary>
    public static bool IsRoutable(ConnectorScript script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Any script subscribed to named events counts, whatever its resource type, because the
        // event route ignores resource types.
        return script.HasChangeEventSubscriptions || RoutableResourceTypes.Any(t => Covers(script, t));
    }

    /// <summary>
    /// Whether a change signal arriving from this source could drive the script.
    ///
    /// <para>External events are excluded from the resource-type route; they still reach a script
    /// that subscribes to named events.</para>
    /// </summary>
    public static bool IsRoutableBy(ConnectorScript script, ScriptChangeSource source)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (script.HasChangeEventSubscriptions)
        {
            return true;
        }

        // Subscriptions are checked first, so an external event still reaches a subscriber even
        // though the resource-type route rejects it.
        return source != ScriptChangeSource.ExternalEvent && RoutableResourceTypes.Any(t => Covers(script, t));
    }

    /// <summary>
    /// Build the router from the script catalogue, keeping the change-driven, cadence-firing
    /// MSSQL scripts as the candidates an intent can name.
    /// </summary>
    public ChangeInvalidationRouter(IReadOnlyList<ConnectorScript> catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        // Only these filtered scripts can ever appear in an intent; a script failing any filter is
        // never routed, even when it subscribes to the event.
        _scripts = catalogue
            .Where(s => s.IsChangeDriven)
            .Where(s => s.RunsOnCadence)
            .Where(s => string.Equals(s.ConnectorTypeName, "mssql", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>The change-driven, cadence-firing scripts the router was built from.</summary>
    public IReadOnlyList<ConnectorScript> ChangeDrivenScripts => _scripts;

    /// <summary>
    /// Match a signal to intents. An unrecognised or unroutable signal yields no intents.
    /// </summary>
    public IReadOnlyList<RefreshIntent> Route(NormalisedChangeSignal signal)
    {
        ArgumentNullException.ThrowIfNull(signal);

        // With no candidate scripts every route would produce nothing, so the scope, priority and
        // reason are not built.
        if (_scripts.Count == 0)
        {
            return [];
        }

        var scope = BuildScope(signal);
        var priority = PriorityFor(signal);
        var reason = ReasonFor(signal);

        var intents = new List<RefreshIntent>();

        // System route: the signal's object type, or else its event name, names resource types.
        //
        // Skipped when a signal with an object type names no database: such a refresh could not be
        // scoped and would re-collect every database the script covers.
        string[]? resourceTypes = null;
        // The object-type table is tried first and the event-name table only when that misses, so
        // a signal whose object type is unrecognised can still route by its event name.
        // Short-circuiting leaves resourceTypes set by whichever lookup succeeded.
        var typedRoute = signal.ObjectType is not null && ResourceTypesByObjectType.TryGetValue(signal.ObjectType, out resourceTypes)
            || ResourceTypesByEventName.TryGetValue(signal.SourceEventName, out resourceTypes);
        // Only typed signals are blocked for lacking a database; event-name signals such as
        // availability-group changes carry no database and are still routed, refreshing unscoped.
        var unscoped = signal.ObjectType is not null && string.IsNullOrWhiteSpace(signal.DatabaseName);

        if (typedRoute && resourceTypes is not null && !unscoped)
        {
            foreach (var script in _scripts)
            {
                if (resourceTypes.Any(t => Covers(script, t)))
                {
                    intents.Add(new RefreshIntent(script.ScriptTypeId, scope, priority, reason));
                }
            }
        }

        // Event route: an explicit subscription. Additive — a script matched by both routes appears once.
        foreach (var script in _scripts)
        {
            // The duplicate check runs against intents already added, so the system route wins and
            // its scope is kept when a script matches both routes.
            if (script.SubscribesToEvent(signal.SourceEventName) && !intents.Any(i => i.ScriptTypeId == script.ScriptTypeId))
            {
                intents.Add(new RefreshIntent(script.ScriptTypeId, ScopeForSubscriber(script, scope), priority, reason));
            }
        }

        return intents;
    }

    /// <summary>
    /// A subscriber whose invalidation scope is instance or wider is refreshed unscoped; any other
    /// subscriber takes the scope the signal proves.
    /// </summary>
    private static ChangeScope ScopeForSubscriber(ConnectorScript script, ChangeScope signalScope)
    {
        // Ranks at or below "instance" mean a scope that is instance-wide or wider, so the
        // signal's database or table scope would be too narrow for that script.
        if (ChangeScopeNames.Rank(script.EffectiveInvalidationScope) <= ChangeScopeNames.Rank("instance"))
        {
            return new ChangeScope();
        }

        return signalScope;
    }

    /// <summary>
    /// The reason carries the event name and object type plus the named object, so a trace
    /// shows both what happened and where.
    /// </summary>
    private static string ReasonFor(NormalisedChangeSignal signal)
    {
        var head = signal.ObjectType is { Length: > 0 }
            ? $"{signal.SourceEventName}:{signal.ObjectType}"
            : signal.SourceEventName;

        // The qualified name is only shown alongside a database, giving "event:TYPE
        // db.schema.obj"; without a database the object name is dropped.
        if (signal.QualifiedObjectName is { Length: > 0 } && !string.IsNullOrWhiteSpace(signal.DatabaseName))
        {
            return $"{head} {signal.DatabaseName}.{signal.QualifiedObjectName}";
        }

        return string.IsNullOrWhiteSpace(signal.DatabaseName) ? head : $"{head} {signal.DatabaseName}";
    }

    /// <summary>
    /// Whether a script's <c>target_resource_type</c> is the changed resource type or one beneath
    /// it, e.g. <c>db.mssql.database.table.index</c> beneath <c>db.mssql.database.table</c>.
    /// </summary>
    private static bool Covers(ConnectorScript script, string changedResourceType)
    {
        var scriptType = script.TargetResourceType;
        if (string.IsNullOrEmpty(scriptType))
        {
            return false;
        }

        if (string.Equals(scriptType, changedResourceType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The trailing dot keeps sibling names apart: "db.mssql.database.table" covers
        // "db.mssql.database.table.index" but not a type named "db.mssql.database.tablespace".
        return scriptType.StartsWith(changedResourceType + ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Derive the narrowest scope the signal proves: table, database, or unscoped.
    /// </summary>
    private static ChangeScope BuildScope(NormalisedChangeSignal signal)
    {
        var namesTable = signal.ObjectType is not null && TableNamedObjectTypes.Contains(signal.ObjectType);
        // Checked before the database test but only used after it, so it has no effect on signals
        // without a database.
        var hasTableName = !string.IsNullOrWhiteSpace(signal.SchemaName) && !string.IsNullOrWhiteSpace(signal.ObjectName);

        // Without a database the signal could belong to any database, so it stays unscoped.
        if (string.IsNullOrWhiteSpace(signal.DatabaseName))
        {
            return new ChangeScope();
        }

        // A table scope needs both schema and object name; a USRTAB signal missing either falls
        // back to the whole database rather than guessing the table.
        return namesTable && hasTableName
            ? ChangeScope.ForTable(signal.DatabaseName, signal.QualifiedObjectName)
            : ChangeScope.ForDatabase(signal.DatabaseName);
    }

    /// <summary>
    /// An altered index — routine index maintenance — is refreshed at low priority; every other
    /// change at normal priority.
    /// </summary>
    private static RefreshPriority PriorityFor(NormalisedChangeSignal signal) =>
        signal.Action == ChangeAction.Altered && string.Equals(signal.ObjectType, "INDEX", StringComparison.OrdinalIgnoreCase)
            ? RefreshPriority.Low
            : RefreshPriority.Normal;
}

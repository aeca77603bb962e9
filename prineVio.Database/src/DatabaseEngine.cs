namespace prineVio.Database;

/// <summary>
/// A database engine's answer to "what are the database containers on a
/// server?" and "how do we derive a connection string scoped to one of them?".
/// </summary>
/// <remarks>
/// <para>
/// Container isolation differs per engine — SQL Server has user databases in
/// <c>sys.databases</c>, Oracle has pluggable databases in <c>V$PDBS</c> — so
/// enumeration and scoping are the engine's job, not a generic one. A caller
/// resolves an engine with <see cref="For"/> by database type and never names a
/// concrete one.
/// </para>
/// </remarks>
public abstract class DatabaseEngine
{
    /// <summary>
    /// The <c>ResourceType</c> a record for one of this engine's containers carries.
    /// </summary>
    public abstract string ContainerResourceType { get; }

    /// <summary>
    /// The scope segments a record from this engine's per-container sources carries.
    /// </summary>
    public abstract IReadOnlyList<string> PerContainerScopeSegments { get; }

    /// <summary>
    /// Enumerates the database containers currently present on the server
    /// reachable with <paramref name="connectionString"/>.
    /// </summary>
    public abstract Task<IReadOnlyList<string>> ListContainersAsync(string connectionString, CancellationToken ct = default);

    /// <summary>
    /// Returns a connection string that targets <paramref name="container"/>, by
    /// overriding this engine's container keyword (e.g. SQL Server
    /// <c>Initial Catalog</c>, Oracle's <c>SERVICE_NAME</c>).
    /// </summary>
    public abstract string WithContainer(string connectionString, string container);

    /// <summary>
    /// Resolves the engine for a database type, or <c>null</c> when the database
    /// type has no per-container fan-out implemented.
    /// </summary>
    public static DatabaseEngine? For(string dbType)
        => _byEngine.TryGetValue(DatabaseConnectionFactory.Normalize(dbType), out var engine)
            ? engine
            : null;

    /// <summary>
    /// Lookups use the normalised key; engines missing here make For return null and WithDatabase
    /// throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DatabaseEngine> _byEngine
        = new Dictionary<string, DatabaseEngine>(StringComparer.OrdinalIgnoreCase)
        {
            ["mssql"] = new MssqlEngine(),
            ["oracle"] = new OracleEngine(),
        };
}

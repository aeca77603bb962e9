namespace prineVio.Database;

/// <summary>
/// Derives a connection string for a specific database on a server without
/// re-implementing the per-engine string semantics a connector already owns.
/// </summary>
/// <remarks>
/// <para>
/// Thin wrapper that resolves the <see cref="DatabaseEngine"/> for a database
/// type and delegates to <see cref="DatabaseEngine.WithContainer"/> (mssql rewrites
/// the <c>Initial Catalog</c> keyword, oracle the <c>SERVICE_NAME</c> component of
/// the datasource).
/// </para>
/// </remarks>
public static class ConnectionStringHelper
{
    /// <summary>
    /// Builds a connection string scoped to the database named by
    /// <paramref name="database"/> via the engine's
    /// <see cref="DatabaseEngine.WithContainer"/>; throws for any database type
    /// other than SQL Server and Oracle.
    /// </summary>
    /// <param name="dbType">The database type.</param>
    /// <param name="connectionString">The configured connection string.</param>
    /// <param name="database">
    /// The database the string must be scoped to. Must not be null or whitespace.
    /// </param>
    /// <returns>A connection string scoped to the database named by <paramref name="database"/>.</returns>
    /// <exception cref="NotSupportedException">
    /// <paramref name="dbType"/> is neither SQL Server nor Oracle.
    /// </exception>
    public static string WithDatabase(string dbType, string connectionString, string database)
    {
        // Both checks run before the engine lookup, so an empty argument fails as
        // ArgumentException even for an unsupported type.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(database);

        // For normalises the type first, so "sqlserver", "sql" and "mssql" all resolve; a null
        // result means no per-container fan-out exists for that engine.
        var engine = DatabaseEngine.For(dbType)
            ?? throw new NotSupportedException(
                $"{nameof(ConnectionStringHelper)}.{nameof(WithDatabase)} is not implemented for '{dbType}'. "
              + $"Per-container fan-out is currently SQL Server and Oracle only.");
        return engine.WithContainer(connectionString, database);
    }
}

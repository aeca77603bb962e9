using System.Data.Common;

using Microsoft.Data.SqlClient;

using prineVio.Contracts;

namespace prineVio.Database;

/// <summary>
/// Database-exception-aware error classification. Delegates message-shape
/// detection to <see cref="CollectionErrorClassifier"/> and then walks an
/// exception chain (<see cref="Exception.InnerException"/>) to lift a
/// structured database error onto <see cref="CollectionFailureKind"/>.
/// </summary>
/// <remarks>
/// Engine-agnostic: recognises SQL Server <see cref="SqlException"/> and any
/// <see cref="DbException"/> that carries an ANSI SQLSTATE, so SQL Server,
/// PostgreSQL and MySQL failures classify without a per-engine entry point.
///
/// Kept separate from <see cref="CollectionErrorClassifier"/> because the core
/// contracts package stays ADO.NET-free.
/// </remarks>
public static class DbErrorClassifier
{
    /// <summary>
    /// Classifies a (possibly wrapped) exception, preferring the most specific
    /// verdict found anywhere in its chain.
    /// </summary>
    public static CollectionFailureKind Classify(Exception error)
    {
        // The message-based verdict is the starting point; codes found deeper in the chain can
        // only replace it with a more specific kind.
        var kind = CollectionErrorClassifier.Classify(error);

        // Every inner exception is checked, so a SqlException wrapped in another exception still
        // classifies by its numbers.
        for (var current = error; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case SqlException sqlException:
                    // A SqlException can carry several errors; each number is considered and the
                    // most specific verdict kept.
                    foreach (SqlError sqlError in sqlException.Errors)
                    {
                        kind = CollectionErrorClassifier.MoreSpecific(
                            kind,
                            FromSqlServerCode(sqlError.Number, sqlException.Message));
                    }
                    break;

                // Exceptions with no SQLSTATE are skipped here and keep the message-based verdict.
                case DbException dbException when !string.IsNullOrEmpty(dbException.SqlState):
                    kind = CollectionErrorClassifier.MoreSpecific(
                        kind,
                        FromSqlState(dbException.SqlState));
                    break;
            }
        }

        return kind;
    }

    /// <inheritdoc cref="CollectionErrorClassifier.Classify(string)"/>
    public static CollectionFailureKind Classify(string? message) => CollectionErrorClassifier.Classify(message);

    /// <summary>
    /// Lifts a SQL Server error number into the stable vocabulary. Covers the
    /// resource and security errors that the message text alone does not pin down.
    /// </summary>
    public static CollectionFailureKind FromErrorNumber(int number) => FromSqlServerCode(number, string.Empty);

    /// <summary>
    /// <para>
    /// Raw <see cref="SqlException.Number"/> codes → stable <see cref="CollectionFailureKind"/>,
    /// so verdict logic matches numbers rather than prose.
    /// </para>
    /// <list type="bullet">
    /// <item><c>1205</c> — deadlock victim (<see cref="CollectionFailureKind.LockContention"/>).</item>
    /// <item><c>1222</c> — lock timeout (<see cref="CollectionFailureKind.LockContention"/>).</item>
    /// <item><c>-2</c> — execution timeout; <see cref="CollectionFailureKind.ProviderDown"/> when the message says so, else <see cref="CollectionFailureKind.OperatorIntervention"/>.</item>
    /// <item><c>229</c>, <c>230</c> — permission denied on object or column</item>
    /// <item><c>262</c> — permission denied in database</item>
    /// <item><c>297</c> — user lacks a server permission</item>
    /// <item><c>300</c> — permission was denied on the object</item>
    /// <item><c>916</c> — server principal cannot access the database</item>
    /// <item><c>4060</c> — cannot open the requested database</item>
    /// <item><c>15247</c> — the principal lacks permission for the operation</item>
    /// </list>
    /// </summary>
    private static CollectionFailureKind FromSqlServerCode(int number, string message)
    {
        // Numbers not listed map to None, which leaves the verdict from the message or from other
        // errors unchanged.
        return number switch
        {
            1205 or 1222 => CollectionFailureKind.LockContention,
            // -2 is the client-side execution timeout; it only counts as the provider
            // being down when the message itself says so.
            -2 => CollectionErrorClassifier.Classify(message) == CollectionFailureKind.ProviderDown
                ? CollectionFailureKind.ProviderDown
                : CollectionFailureKind.OperatorIntervention,
            229 or 230 or 262 or 297 or 916 or 15247 => CollectionFailureKind.InsufficientPermission,
            300 => CollectionFailureKind.InsufficientPermission,
            4060 => CollectionFailureKind.InsufficientPermission,
            _ => CollectionFailureKind.None
        };
    }

    /// <summary>
    /// <para>
    /// Engine-portable ANSI <c>SQLSTATE</c> → stable <see cref="CollectionFailureKind"/>,
    /// for any <see cref="DbException"/> reporting one. Unknown states stay
    /// <see cref="CollectionFailureKind.None"/> rather than guessed.
    /// </para>
    /// <list type="bullet">
    /// <item><c>55P03</c> — PostgreSQL <c>lock_not_available</c>; <see cref="CollectionFailureKind.LockContention"/>.</item>
    /// <item><c>40P01</c> — PostgreSQL <c>deadlock_detected</c>; <see cref="CollectionFailureKind.LockContention"/>.</item>
    /// <item><c>40001</c> — <c>serialization_failure</c>; <see cref="CollectionFailureKind.LockContention"/>.</item>
    /// <item><c>42501</c> — <c>insufficient_privilege</c>; <see cref="CollectionFailureKind.InsufficientPermission"/>.</item>
    /// <item><c>28000</c> — <c>invalid_authorization_specification</c>; <see cref="CollectionFailureKind.InsufficientPermission"/>.</item>
    /// <item><c>57014</c> — <c>query_canceled</c>; <see cref="CollectionFailureKind.OperatorIntervention"/>.</item>
    /// <item><c>08001</c>, <c>08006</c> — connection exception / connection failure; <see cref="CollectionFailureKind.ProviderDown"/>.</item>
    /// </list>
    /// </summary>
    private static CollectionFailureKind FromSqlState(string sqlState)
    {
        return sqlState switch
        {
            "55P03" => CollectionFailureKind.LockContention,
            "40P01" => CollectionFailureKind.LockContention,
            "40001" => CollectionFailureKind.LockContention,
            "42501" => CollectionFailureKind.InsufficientPermission,
            "28000" => CollectionFailureKind.InsufficientPermission,
            "57014" => CollectionFailureKind.OperatorIntervention,
            "08001" or "08006" => CollectionFailureKind.ProviderDown,
            _ => CollectionFailureKind.None
        };
    }
}

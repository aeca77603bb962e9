using prineVio.Contracts;

namespace prineVio.Database;

/// <summary>
/// Predicate for database errors expressing lock contention. It is a thin alias for
/// <c>Classify(error) == CollectionFailureKind.LockContention</c>, so a caller can
/// never drift away from the shared vocabulary: the message fragments and the code
/// literals live in exactly one place.
/// </summary>
public static class LockTimeoutError
{
    /// <summary>
    /// True when <paramref name="error"/> expresses lock contention, as classified by
    /// <see cref="DbErrorClassifier"/> (SQL Server 1205/1222, SQLSTATE
    /// <c>55P03</c>/<c>40P01</c>/<c>40001</c>, plus the message scan of
    /// <see cref="CollectionErrorClassifier"/>).
    /// </summary>
    public static bool IsLockTimeout(Exception? error)
        => DbErrorClassifier.Classify(error) == CollectionFailureKind.LockContention;

    /// <summary>
    /// True when <paramref name="message"/> expresses lock contention.
    /// </summary>
    public static bool IsLockTimeout(string? message)
        => DbErrorClassifier.Classify(message) == CollectionFailureKind.LockContention;
}

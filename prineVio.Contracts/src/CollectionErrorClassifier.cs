namespace prineVio.Contracts;

/// <summary>
/// Classifies a collection failure by the text of its error messages. Engine codes are lifted by
/// the database library, which combines both through <see cref="MoreSpecific"/>.
/// </summary>
public static class CollectionErrorClassifier
{
    // Checked in this order; a message that names a lock or a permission is classified by it
    // even when it also speaks of a timeout or a lost connection. A refused login makes the
    // whole server unusable, as a server that is down does.
    private static readonly (CollectionFailureKind Kind, string[] Fragments)[] Rules =
    [
        (CollectionFailureKind.LockContention,
            ["deadlock", "lock request time out", "lock timeout", "lock wait timeout", "could not obtain lock", "could not serialize access"]),
        (CollectionFailureKind.InsufficientPermission,
            ["permission denied", "permission was denied", "access denied", "command denied", "insufficient privilege"]),
        (CollectionFailureKind.Timeout,
            ["timeout expired", "timed out", "statement timeout", "execution was interrupted", "canceling statement", "cancelled by user", "canceled by user"]),
        (CollectionFailureKind.ProviderDown,
            ["network-related", "transport-level", "connection refused", "could not connect", "unable to connect",
             "failed to connect", "no such host", "name or service not known",
             "temporary failure in name resolution", "connection was forcibly closed", "server is not available",
             "login failed", "authentication failed"]),
    ];

    /// <summary>Classifies an exception by the messages of its whole chain.</summary>
    public static CollectionFailureKind Classify(Exception? error)
    {
        var kind = CollectionFailureKind.None;
        for (var current = error; current is not null; current = current.InnerException)
            kind = MoreSpecific(kind, current is TimeoutException ? CollectionFailureKind.Timeout : Classify(current.Message));
        return kind;
    }

    public static CollectionFailureKind Classify(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return CollectionFailureKind.None;
        foreach (var (kind, fragments) in Rules)
        {
            if (fragments.Any(f => message.Contains(f, StringComparison.OrdinalIgnoreCase)))
                return kind;
        }
        return CollectionFailureKind.None;
    }

    /// <summary>
    /// The more specific of two verdicts: None yields to anything, then ProviderDown, Timeout,
    /// InsufficientPermission and LockContention in rising order.
    /// </summary>
    public static CollectionFailureKind MoreSpecific(CollectionFailureKind current, CollectionFailureKind candidate)
        => candidate > current ? candidate : current;
}

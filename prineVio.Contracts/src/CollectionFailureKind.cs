namespace prineVio.Contracts;

/// <summary>
/// Why a collection step failed, in the vocabulary shared by the collector and the database library.
/// Deferred, OperatorIntervention and PermissionDenied are the names some callers use for
/// LockContention, Timeout and InsufficientPermission.
/// </summary>
public enum CollectionFailureKind
{
    None,
    ProviderDown,
    Timeout,
    InsufficientPermission,
    LockContention,
    Deferred = LockContention,
    OperatorIntervention = Timeout,
    PermissionDenied = InsufficientPermission,
}

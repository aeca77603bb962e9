namespace prineVio.Checks.Advanced;

/// <summary>
/// The kind of a configured backup destination.
///
/// Trusting a destination is a grant of authority: a backup target is a place the
/// server writes bytes, so accepting an arbitrary path lets a request ask the service
/// account for a write it could not otherwise perform.
/// </summary>
public enum BackupDestinationKind
{
    /// <summary>
    /// An operating system path.
    /// </summary>
    Disk,

    /// <summary>
    /// An object store URL.
    /// </summary>
    Url,
}

/// <summary>
/// Why a configured backup destination is not grounds to act.
///
/// One value per refusal cause rather than a flag layered over a single acceptance boolean,
/// so a finding and a guard that both reach for this verdict answer the same question
/// with the same words.
/// </summary>
public enum BackupDestinationProblem
{
    /// <summary>The destination is accepted.</summary>
    None,
    /// <summary>No destination is configured.</summary>
    NotSet,
    /// <summary>The server could not classify the destination in its declared set.</summary>
    UnknownType,
    /// <summary>The server classified it as something that will not be followed.</summary>
    TypeMismatch,
    /// <summary>The path violates the server's policy.</summary>
    Unsafe,
    /// <summary>The destination is a URL, which is not supported here.</summary>
    UrlUnsupportedHere,
}

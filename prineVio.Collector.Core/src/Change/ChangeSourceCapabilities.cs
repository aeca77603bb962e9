namespace prineVio.Collector.Core.Change;

/// <summary>
///     What the connected instance's native change instruments can actually give us,
///     discovered once at connect rather than assumed.
/// </summary>
public sealed record ChangeSourceCapabilities
{
    /// <summary><c>SERVERPROPERTY('EngineEdition')</c> of the connected instance.</summary>
    public int EngineEdition { get; init; }

    /// <summary>
    /// Whether Extended Events can be used on the instance at all. AvailableEvents lists the events
    /// it knows.
    /// </summary>
    public bool HasExtendedEvents { get; init; }

    /// <summary>Extended Events events the instance knows about.</summary>
    public IReadOnlySet<string> AvailableEvents { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     Object type tokens present on this instance, resolved per instance, never assumed.
    /// </summary>
    public IReadOnlySet<string> ObjectTypeTokens { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // --- connected principal ---

    public bool CanViewServerState { get; init; }

    public bool CanAlterEventSession { get; init; }

    /// <summary>
    ///     Whether the connected principal can read audit files.
    /// </summary>
    public bool CanReadAuditFile { get; init; }

    // --- current instance state ---

    /// <summary>Extended Events sessions currently running.</summary>
    public IReadOnlySet<string> RunningSessions { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Enabled server audits.</summary>
    public IReadOnlySet<string> EnabledAudits { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     Where each enabled file audit writes. Audits whose path is unknown are left
    ///     absent rather than guessed.
    /// </summary>
    public IReadOnlyDictionary<string, string> AuditFilePaths { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    ///     The action groups each enabled audit specification audits.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> AuditActionGroups { get; init; } =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When this snapshot was taken. Later changes to sessions, audits or permissions are not
    /// reflected until it is probed again.
    /// </summary>
    public DateTime ProbedUtc { get; init; }

    /// <summary>
    ///     Why the instance is unsuitable, or why probing failed — a human-readable
    ///     reason rather than a bare false.
    /// </summary>
    public string? ProbeError { get; init; }

    /// <summary>
    /// Both conditions are required: the principal needs VIEW SERVER STATE and the session must be
    /// running. Session names match case-insensitively.
    /// </summary>
    public bool CanRead(string sessionName) => CanViewServerState && RunningSessions.Contains(sessionName);

    /// <summary>
    /// Null means the audit's path was unknown when probed.
    /// </summary>
    public string? AuditFilePathFor(string auditName)
        => AuditFilePaths.TryGetValue(auditName, out var path) ? path : null;

    /// <summary>
    /// False both when the audit is absent and when it lacks the group. Audit names match
    /// case-insensitively.
    /// </summary>
    public bool AuditCovers(string auditName, string actionGroupName)
        => AuditActionGroups.TryGetValue(auditName, out var groups) && groups.Contains(actionGroupName);

    /// <summary>
    /// Every permission and feature flag is false and every set and map is empty, so each check
    /// above fails. The optional error explains why.
    /// </summary>
    public static ChangeSourceCapabilities None(string? error = null) => new() { ProbedUtc = DateTime.UtcNow, ProbeError = error };
}

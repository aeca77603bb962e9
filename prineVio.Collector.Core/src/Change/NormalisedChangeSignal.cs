namespace prineVio.Collector.Core.Change;

/// <summary>
/// One change, in source-neutral form — the shape both change sources produce and
/// <see cref="ChangeInterpreter"/> consumes.
/// </summary>
/// <remarks>
/// Every natural key travels alongside the resolved name, so a name flows beside the
/// identity as observation, never in its place.
/// </remarks>
public sealed record NormalisedChangeSignal
{
    /// <summary>
    /// The signal's timestamp, in UTC.
    /// </summary>
    public required DateTime TimestampUtc { get; init; }

    /// <summary>
    /// Which change source produced the signal; both sources share this one shape.
    /// </summary>
    public required ChangeSourceKind Source { get; init; }

    /// <summary>
    /// The exact event name as <c>SQL Server</c> reports it, e.g. <c>object_created</c>
    /// or <c>object_altered</c>.
    /// </summary>
    public required string SourceEventName { get; init; }

    /// <summary>
    /// The kind of change, as the source event was classified, kept apart from the raw event name.
    /// </summary>
    public required ChangeAction Action { get; init; }

    /// <summary>
    /// The Microsoft SQL Server database id, when the event is database-scoped.
    /// </summary>
    public int? DatabaseId { get; init; }

    /// <summary>
    /// The database name as the source reports it.
    /// </summary>
    public string? DatabaseName { get; init; }

    /// <summary>
    /// The Microsoft SQL Server object id — a table, procedure, function, index host or
    /// other catalog object.
    /// </summary>
    /// <remarks>
    /// Object ids are reused after drop and recreate, so a signal carrying one identifies
    /// an object only together with its database and the time it was observed.
    /// </remarks>
    public int? ObjectId { get; init; }

    /// <summary>
    /// Microsoft SQL Server's second object id on the event, where there is one — for
    /// example the parent of a <c>CREATE INDEX</c>, with <see cref="ObjectId"/> carrying
    /// the index itself.
    /// </summary>
    public int? RelatedObjectId { get; init; }

    /// <summary>
    /// Set when the change concerns an index, alongside the object ids that locate it.
    /// </summary>
    public int? IndexId { get; init; }

    public string? SchemaName { get; init; }

    public string? ObjectName { get; init; }

    /// <summary>
    /// The <c>ObjectType</c> name carried by the event, for example <c>TABLE</c> or
    /// <c>PROCEDURE</c>.
    /// </summary>
    public string? ObjectType { get; init; }

    /// <summary>
    /// The login that made the change, as the source reports it.
    /// </summary>
    public string? ServerPrincipalName { get; init; }

    public string? ClientHostName { get; init; }

    public string? ClientAppName { get; init; }

    /// <summary>
    /// The server session id and transaction id let signals from one batch or transaction be
    /// grouped; both are null when the source does not carry them.
    /// </summary>
    public int? SessionId { get; init; }

    public long? TransactionId { get; init; }

    /// <summary>
    /// Statement text, when the source carries it.
    /// </summary>
    public string? SqlText { get; init; }

    /// <summary>
    /// The source file and byte offset the signal came from, so collection can resume
    /// without replaying the whole file and duplicating observations.
    /// </summary>
    public required string CheckpointFileName { get; init; }

    /// <summary>
    /// Pairs with the checkpoint file name; resuming from this offset in that file skips signals
    /// already read.
    /// </summary>
    public required long CheckpointOffset { get; init; }

    /// <summary>
    /// <c>schema.name</c> when both are present, so a schema-bound object is
    /// reported the way an operator reads it rather than as two fields.
    /// </summary>
    public string? QualifiedObjectName =>
        string.IsNullOrEmpty(ObjectName)
            ? null
            : string.IsNullOrEmpty(SchemaName) ? ObjectName : $"{SchemaName}.{ObjectName}";
}

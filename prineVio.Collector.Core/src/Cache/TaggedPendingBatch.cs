using prineVio.Collector.Core.Models;

namespace prineVio.Collector.Core.Cache;

/// <summary>
/// A pending batch that retains Kind and Server tags alongside each row.
/// Returned by <see cref="ICacheService.GetPendingBatchTaggedAsync"/> and
/// stored in <see cref="BufferedForwardingQueue"/> while the collector is
/// offline. Kind and Server are never included in the serialised wire
/// payload — they are copied to the InsertPayload by the queue during
/// DB tracking.
/// </summary>
public sealed class TaggedPendingBatch
{
    /// <summary>
    /// Each row is paired with its local cache row Id, so entries can be matched to the raw
    /// timestamp maps below, which are keyed by that same Id.
    /// </summary>
    public List<(long Id, Resource Row)>             Resources  { get; } = [];
    public List<(long Id, ResourceAttribute Row)>    Attributes { get; } = [];
    public List<(long Id, Metric Row)>               Metrics    { get; } = [];
    public List<(long Id, Event Row)>                Events     { get; } = [];
    public List<(long Id, LogEntry Row)>             Logs       { get; } = [];

    /// <summary>
    /// Servers whose Resource row for this identity already existed before this
    /// pending batch was collected. The resource table uses INSERT OR IGNORE, so
    /// if the response confirms a server in this set it was pre-existing and its
    /// ResourceGuid must come from this snapshot instead of the confirmed-set
    /// lookup — the latter would reflect the low-level queue's optimised narrowing
    /// (which strips Resources from resource_set once it sees a server already
    /// confirmed) and produce a different GUID for the attribute row.
    /// </summary>
    public Dictionary<string, Guid> KnownResourceGuids { get; set; } = [];

    /// <summary>
    /// Raw (uncoerced) observed_timestamp strings keyed by resource cache row Id.
    /// Preserved in the local shadow table only; never included in the wire payload.
    /// </summary>
    public Dictionary<long, string> ResourceObservedRaw { get; } = [];

    /// <summary>
    /// Raw (uncoerced) observed_timestamp strings keyed by attribute cache row Id.
    /// Preserved in the local shadow table only; never included in the wire payload.
    /// </summary>
    public Dictionary<long, string> AttributeObservedRaw { get; } = [];

    /// <summary>
    /// Raw (uncoerced) event timestamp strings keyed by event cache row Id.
    /// Preserved in the local shadow table only; never included in the wire payload.
    /// </summary>
    public Dictionary<long, string> EventTimestampRaw { get; } = [];

    /// <summary>
    /// Counts only the five row lists; the GUID snapshot and raw timestamp maps add nothing. An
    /// empty batch gives zero, for example 3 resources, 2 attributes and 5 metrics give 10.
    /// Overflow would need more than int.MaxValue rows in total.
    /// </summary>
    public int TotalRows =>
        Resources.Count + Attributes.Count + Metrics.Count + Events.Count + Logs.Count;
}

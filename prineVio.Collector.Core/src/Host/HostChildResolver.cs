using prineVio.Collector.Core.Models;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Host;

/// <summary>
/// The collector's host-agent child-resolution seam, extracted so its identity rules are
/// unit-testable without a DB/network/Docker pipeline. Host connectors
/// funnel each scripted row through here: it decides the instance-vs-child
/// target and, for a discovery script, mints the keyed child Resource.
/// </summary>
/// <remarks>
/// A <b>non-discovery</b> script's rows are INSTANCE properties — they belong
/// on the PARENT and never spawn a child. A <b>discovery</b> script enumerates
/// child instances (containers, databases, volumes…): each distinct identity
/// value gets a keyed child Resource
/// (<c>{parent}/{script.TargetResourceType}/{identity}</c>), so the
/// same script emits each child's properties under that child rather than
/// colliding on the parent.
/// </remarks>
public static class HostChildResolver
{
    /// <summary>
    /// The column the script's declared identity mapping tags its instance
    /// identity with, or null when the script declares no identity.
    /// </summary>
    public static string? IdentityColumn(ConnectorScript script)
        => script.ResultMapping?.ResourceIdentifier?.Column;

    /// <summary>
    /// The external id a scripted host row is tagged with: the parent for a
    /// non-discovery script (instance property), else the keyed child id
    /// (minting that child Resource), which is null when no child can be made.
    /// </summary>
    public static string? ResolveTarget(CollectionPayload payload, string hostExternalId,
        ConnectorScript script, string? identity)
        => !script.IsDiscovery
            ? hostExternalId
            : EnsureChild(payload, hostExternalId, script, identity);

    /// <summary>Keyed child id from the parent + the script's declared type + the identity value.</summary>
    public static string ChildExternalId(string hostExternalId, string childType, string identity)
        => $"{hostExternalId}/{childType}/{identity}";

    /// <summary>
    /// Ensures a keyed child Resource exists for one enumerated instance of a
    /// discovery script, typed by the script's declared target
    /// and sourced "host-collector". Returns the child external id, or
    /// <c>null</c> when the script declares no target type or the identity is
    /// empty (the caller then keeps the rows on the parent).
    /// </summary>
    public static string? EnsureChild(CollectionPayload payload, string hostExternalId,
        ConnectorScript script, string? identity)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Whitespace-only identities give no child; the caller keeps the row on the parent.
        if (string.IsNullOrWhiteSpace(identity)) return null;
        var childType = script.TargetResourceType;
        if (string.IsNullOrWhiteSpace(childType)) return null;

        // The identity is trimmed so every source keys the same child.
        var trimmed = identity.Trim();
        // Example: parent "host1", type "database", identity "db1" gives "host1/database/db1".
        var ext = ChildExternalId(hostExternalId, childType, trimmed);
        // Matched ignoring case, so ids differing only in case map to one child and the first
        // spelling is kept.
        var existing = payload.Resources.FirstOrDefault(r => string.Equals(r.ExternalId, ext, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            payload.Resources.Add(new Resource
            {
                ExternalId = ext,
                Name = trimmed,
                Type = childType,
                Source = "host-collector",
                ParentExternalId = hostExternalId,
            });
        }
        return existing?.ExternalId ?? ext;
    }
}

namespace prineVio.Checks;

/// <summary>
/// Builds the <c>resource.*</c> working-set sub-map from the CMDB resource's own
/// identity, for catalogue checks that reason about the asset they evaluate
/// rather than any of its observed inputs.
/// </summary>
/// <remarks>
/// <para>
/// This is the identity counterpart to <see cref="ResourceLifecycleContext"/>,
/// which publishes lifecycle metadata (<c>ref.*</c>). Neither can live in schema
/// 1.0.0: the invariants, CheckType.Cel and CreateCheckSet that consume the
/// working set are frozen there, so a new root sub-map has to enter through the
/// host layers instead.
/// </para>
/// <para>
/// The sub-map is the resource, not the check. It carries <c>name</c> and
/// <c>resource_type_name</c> off the CMDB resource row itself. No check should
/// pick its own namespace, and a CEL check that happens to share a target's
/// working set should see the same identity the Azure assignment targets
/// resolve against.
/// </para>
/// <para>
/// Kept free of database and Azure dependencies: the scan service supplies
/// already-loaded values.
/// </para>
/// </remarks>
public static class ResourceIdentityContext
{
    /// <summary>
    /// Root-relative path of the name entry — the only field a catalogue name
    /// rule reads.
    /// </summary>
    public const string NamePath = "resource.name";

    /// <summary>Root-relative path of the resource type name entry.</summary>
    public const string ResourceTypeNamePath = "resource.resource_type_name";

    /// <summary>
    /// Builds the <c>resource</c> sub-map: <c>name</c> from the resource and
    /// <c>resource_type_name</c> from its resource type. A null either renders as
    /// an empty string, so a missing value still publishes the path a guard or a
    /// rule names.
    /// </summary>
    public static Dictionary<string, object> Build(string? name, string? resourceTypeName) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["name"] = name ?? string.Empty,
            ["resource_type_name"] = resourceTypeName ?? string.Empty
        };

    /// <summary>
    /// Root-relative paths this sub-map publishes. Compared by the same
    /// reference-sync reconciler as the invariant-pinned input paths plus
    /// <see cref="ResourceLifecycleContext.PublishedPaths"/>, so a check that
    /// names a path missing from here is reported rather than failing silently.
    /// </summary>
    public static readonly IReadOnlyList<string> PublishedPaths =
        [NamePath, ResourceTypeNamePath];
}

namespace prineVio.Checks.Usage;

/// <summary>
/// Static metadata describing which attribute types a resource-default applies to
/// and which of those attribute types participate in matching against an instance.
/// </summary>
/// <param name="ResourceDefaultId">The <c>ResourceDefaults.Id</c> primary key.</param>
/// <param name="ResourceDefaultName">The catalog-entry name.</param>
/// <param name="SeededAttributeTypeIds">All attribute-type IDs linked to the resource-default.</param>
/// <param name="MatchAttributeTypeIds">The attribute-type IDs a candidate instance must agree with to match.</param>
public sealed record ResourceDefaultUsageInfo(
    int ResourceDefaultId,
    string ResourceDefaultName,
    IReadOnlyList<int> SeededAttributeTypeIds,
    IReadOnlyList<int> MatchAttributeTypeIds
);

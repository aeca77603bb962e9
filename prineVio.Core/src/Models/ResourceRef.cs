namespace prineVio.Core.Models;

/// <summary>
/// A locator-level projection of a resource, carrying both identifier forms so a
/// caller that holds only one of them can scope a query by the other.
/// </summary>
/// <param name="ResourceId">The database identifier.</param>
/// <param name="ResourceGuid">The store-wide identifier (MPS-517; MPS-499).</param>
/// <remarks>
/// <para>
/// This is a <i>value</i>, not an identity. It exists only so a service can return
/// "which resources matched" in a shape a caller can filter an unrelated query by.
/// </para>
/// <para>
/// <b>Equality is structural end to end.</b> Both properties are value-type
/// identifiers, so the record's synthesised equality is exact.
/// </para>
/// </remarks>
public readonly record struct ResourceRef(int ResourceId, Guid ResourceGuid);

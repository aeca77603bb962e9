using System.Collections.Generic;

namespace prineVio.Checks.Usage;

/// <summary>
/// One row of the type catalogue — a metric type or property type. Carries the IDs, names,
/// and availability flags the usage docs need to render a row.
/// </summary>
/// <param name="Kind">Whether this is a metric type or a property type.</param>
/// <param name="TypeId">The int ID of the type.</param>
/// <param name="TypeName">The canonical internal type name.</param>
/// <param name="DisplayName">The user-facing display name.</param>
/// <param name="Category">The category bucket.</param>
/// <param name="Unit">The unit of measurement.</param>
/// <param name="DataType">The data type of the values.</param>
/// <param name="IsActive">Whether the type is currently active.</param>
/// <param name="RetentionDays">Days metric values are retained.</param>
/// <param name="RefreshIntervalSeconds">Cadence in seconds for refresh.</param>
/// <param name="CompareRule">The comparison rule.</param>
/// <param name="CompareRationale">Why <see cref="CompareRule"/> was chosen for this type.</param>
/// <param name="AppliesToResourceTypeNames">Resource type names this type is compatible with.</param>
/// <param name="IsSystem">True if the type ships with the product.</param>
/// <param name="FrequentlyUsed">True for frequently used types.</param>
public sealed record TypeCatalogueEntry(
    TypeUsageKind Kind,
    int TypeId,
    string TypeName,
    string DisplayName,
    string Category,
    string Unit,
    string DataType,
    bool IsActive,
    int? RetentionDays,
    int? RefreshIntervalSeconds,
    string CompareRule,
    string CompareRationale,
    IReadOnlyList<string> AppliesToResourceTypeNames,
    bool IsSystem = false,
    bool FrequentlyUsed = false)
{
    /// <summary>
    /// Number of resource types this type is compatible with.
    /// </summary>
    public int AppliesToResourceTypeCount => this.AppliesToResourceTypeNames.Count;
}

/*
 * Extension methods on any (int Type, int SubId) tuple: Type-number category tests, exact matches
 * against ResourceTypeIds, and name lookups in the two registries.
 */
using System;
namespace prineVio.Core.Types;
public static class TypeExtensions
{
    /// <summary>
    /// Any pair matches, so IsDatabase on AttributeTypeIds.ProductVersion (1, 1) is true; call
    /// these only on resource ids.
    /// </summary>
    public static bool IsDatabase(this (int Type, int SubId) type) => type.Type == 1;
    public static bool IsCloud(this (int Type, int SubId) type) => type.Type == 3;
    public static bool IsLogical(this (int Type, int SubId) type) => type.Type == 10;
    
    // Known database types
    public static bool IsSqlServer(this (int Type, int SubId) type) => type == ResourceTypeIds.SqlServer;
    public static bool IsOracle(this (int Type, int SubId) type) => type == ResourceTypeIds.Oracle;
    
    // Type names via registry
    public static string GetName(this (int Type, int SubId) type) => ResourceTypeRegistry.GetName(type.Type, type.SubId);
    public static string GetMetricName(this (int Type, int SubId) type) => MetricTypeRegistry.GetName(type.Type, type.SubId);
}

/*
 * Names fixed attribute keys as (Type, SubId) pairs, grouped by the Type number noted above each
 * block: system facts, cloud settings, OpenTelemetry resource attributes and cost figures. Each
 * pair is distinct within this class. The same pairs reappear in the other id classes, and tuples
 * compare by value, so ProductVersion (1, 1) is equal to EventTypeIds.LowDisk.
 */
using System;
namespace prineVio.Core.Types;
/// <summary>
/// The fields are static readonly rather than const because tuples cannot be constants, so they
/// cannot serve as constant patterns in a switch. Compare them with == or use them as dictionary
/// keys, as the registries do.
/// </summary>
public static class AttributeTypeIds
{
    // TypeId 1: System
    public static readonly (int Type, int SubId) ProductVersion = (1, 1);
    public static readonly (int Type, int SubId) ProductEdition = (1, 2);
    public static readonly (int Type, int SubId) InstallPath = (1, 3);
    public static readonly (int Type, int SubId) HostName = (1, 4);
    public static readonly (int Type, int SubId) OsType = (1, 5);
    public static readonly (int Type, int SubId) OsVersion = (1, 6);
    public static readonly (int Type, int SubId) Architecture = (1, 7);
    public static readonly (int Type, int SubId) CpuCount = (1, 8);
    public static readonly (int Type, int SubId) MemorySize = (1, 9);
    
    // TypeId 3: Cloud (Azure)
    public static readonly (int Type, int SubId) MaxDop = (3, 100);
    /// <summary>
    /// SubIds in this block start at 100, unlike the other blocks. Lookups match the exact pair, so
    /// (3, 1) would not find MaxDop.
    /// </summary>
    public static readonly (int Type, int SubId) CostThreshold = (3, 101);
    public static readonly (int Type, int SubId) MaxMemMB = (3, 102);
    public static readonly (int Type, int SubId) RuntimeStack = (3, 103);
    public static readonly (int Type, int SubId) AlwaysOn = (3, 104);
    public static readonly (int Type, int SubId) HttpsOnly = (3, 105);
    public static readonly (int Type, int SubId) AccessTier = (3, 106);
    public static readonly (int Type, int SubId) Sku = (3, 107);
    
    // TypeId 5: OpenTelemetry Semantic Conventions
    public static readonly (int Type, int SubId) CloudProvider = (5, 1);         // cloud.provider
    /// <summary>
    /// The trailing comments give the OpenTelemetry attribute key each pair corresponds to, with
    /// SubIds running 1 through 10 in that order.
    /// </summary>
    public static readonly (int Type, int SubId) CloudAccountId = (5, 2);        // cloud.account.id
    public static readonly (int Type, int SubId) CloudRegion = (5, 3);           // cloud.region
    public static readonly (int Type, int SubId) CloudResourceId = (5, 4);       // cloud.resource_id
    public static readonly (int Type, int SubId) CloudPlatform = (5, 5);         // cloud.platform
    public static readonly (int Type, int SubId) DeploymentEnvironment = (5, 6); // deployment.environment
    public static readonly (int Type, int SubId) ServiceName = (5, 7);           // service.name
    public static readonly (int Type, int SubId) ServiceNamespace = (5, 8);      // service.namespace
    public static readonly (int Type, int SubId) ServiceVersion = (5, 9);        // service.version
    public static readonly (int Type, int SubId) ServiceInstanceId = (5, 10);    // service.instance.id
    
    // TypeId 6: FinOps / Cost Management
    public static readonly (int Type, int SubId) TotalCost = (6, 1);             // Total billed cost
    /// <summary>
    /// Type 6 here is a cost group, while Type 6 in EventTypeIds is cloud events, so a Type number
    /// only has meaning together with the class its pair comes from.
    /// </summary>
    public static readonly (int Type, int SubId) ForecastedCost = (6, 2);        // Forecasted monthly cost
    public static readonly (int Type, int SubId) CostCurrency = (6, 3);          // Billing currency
    public static readonly (int Type, int SubId) CostPeriodStart = (6, 4);       // Cost period start
    public static readonly (int Type, int SubId) CostPeriodEnd = (6, 5);         // Cost period end
}

/*
 * Names event kinds as (Type, SubId) pairs in four groups: diagnostic, operational, lifecycle and
 * cloud events. The pairs are distinct within this class but overlap values in AttributeTypeIds
 * and MappingTypeIds, so equality alone cannot tell an event id from an attribute id.
 */
using System;
namespace prineVio.Core.Types;
public static class EventTypeIds
{
    // TypeId 1: Diagnostic
    public static readonly (int Type, int SubId) LowDisk = (1, 1);
    public static readonly (int Type, int SubId) HighCpu = (1, 2);
    public static readonly (int Type, int SubId) MemPressure = (1, 3);
    public static readonly (int Type, int SubId) ConnFail = (1, 4);
    
    // TypeId 2: Operational
    public static readonly (int Type, int SubId) BackupFailed = (2, 1);
    public static readonly (int Type, int SubId) BackupOverdue = (2, 2);
    public static readonly (int Type, int SubId) Blocking = (2, 3);
    /// <summary>
    /// Operational SubIds are not contiguous: ConfigDrift takes 7 after Blocking at 3, so no id may
    /// be derived from a position or a count.
    /// </summary>
    public static readonly (int Type, int SubId) ConfigDrift = (2, 7);
    public static readonly (int Type, int SubId) LongRunningQuery = (2, 8);
    public static readonly (int Type, int SubId) IndexMaintenance = (2, 9);
    public static readonly (int Type, int SubId) StatisticsUpdate = (2, 10);
    
    // TypeId 3: Lifecycle
    public static readonly (int Type, int SubId) CheckStarted = (3, 1);
    public static readonly (int Type, int SubId) CheckComplete = (3, 2);
    public static readonly (int Type, int SubId) CheckFailed = (3, 3);
    
    // TypeId 6: Cloud Events
    public static readonly (int Type, int SubId) ResourceCreated = (6, 1);
    /// <summary>
    /// TypeExtensions.IsCloud tests only Type == 3, so it returns false for these Type 6 cloud
    /// events and true for the Type 3 lifecycle ids above.
    /// </summary>
    public static readonly (int Type, int SubId) ResourceUpdated = (6, 2);
    public static readonly (int Type, int SubId) ResourceDeleted = (6, 3);
    public static readonly (int Type, int SubId) CostAlert = (6, 4);
    public static readonly (int Type, int SubId) HealthAlert = (6, 5);
}

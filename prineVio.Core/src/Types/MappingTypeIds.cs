/*
 * Names kinds of relationship between resources as (Type, SubId) pairs: hierarchy, dependency,
 * replication and migration. Only the hierarchy group holds more than one pair; each other group
 * has a single pair with SubId 1.
 */
using System;
namespace prineVio.Core.Types;
public static class MappingTypeIds
{
    // TypeId 1: Hierarchy
    public static readonly (int Type, int SubId) Contains = (1, 1);
    public static readonly (int Type, int SubId) Hosts = (1, 2);
    public static readonly (int Type, int SubId) GroupedWith = (1, 3);
    
    // TypeId 2: Dependencies
    public static readonly (int Type, int SubId) DependsOn = (2, 1);
    
    // TypeId 3: Replication
    public static readonly (int Type, int SubId) ReplicatesTo = (3, 1);
    
    // TypeId 4: Migration
    public static readonly (int Type, int SubId) MigratedFrom = (4, 1);
}

/*
 * Numbers every kind of advisor result with explicit integers from 0 through 49, one per member
 * with no gaps, so each value can be stored and compared with the matching list kept in SQL
 * Server. The enum has no access modifier, so it is internal to this assembly.
 */
namespace Advisor.Core.Check;

/// <summary>
/// This needs to match with enums in SQL Server, which is the Master list
/// </summary>
enum AdviseResultType
{
    /// <summary>
    /// Each value is set explicitly, so reordering the members keeps the stored numbers stable.
    /// </summary>
    OrphanedUser = 0,
    DatabaseDataFileCount = 1,
    MultipleLogFiles = 2,
    DataFileGrowthDisabled = 3,
    TableIndexFillFactorIsDefault = 4,
    TableIndexFillFactorNonStandard = 5,
    TableIndexMissingIndex = 6,
    DataFileNearlyFull = 7,
    DataFileDifferentSizes = 8,
    DatabaseAutoCloseEnabled = 9,
    DatabaseAutoShrinkEnabled = 10,
    TableIndexDuplicate = 11,
    TableColumnBooleanName = 12,
    TableColumnDeprecatedType = 13,
    DataFileGrowthTooSmall = 14,
    DatabaseCreateStatsDisabled = 15,
    InstanceLowMemory = 16,
    InstanceLotsOfBackups = 17,
    InstanceValueInUseDifferent = 18,
    InstanceSqlVersion = 19,
    InstanceMaxDop = 20,
    InstanceTempDbRecoveryModel = 21,
    TableIndexNoClusteredIndex = 22,
    TableIndexUnused = 23,
    TableIndexFragmented = 24,
    TableIndexCouldBeUnique = 25,
    TableIndexWronglyNamed = 26,
    TableIndexDisabled = 27,
    TableIndexHypothetical = 28,
    TableColumnInKeyword = 29,
    InstanceCostThreshold = 30,
    InstanceTempDbOwner = 31,
    InstanceTempDbCollation = 32,
    InstanceTempDbDataFileCount = 33,
    InstanceTempDbOnSharedDrive = 34,
    InstanceTempDbContention = 35,
    InstanceMemoryModelWrong = 36,
    InstanceMaxMemoryTooHigh = 37,
    InstanceMaxMemoryTooLow = 38,
    InstanceSqlProfilerRunning = 39,
    TableColumnIsKeyword = 40,
    DatabasePageVerificationNotChecksum = 41,
    DatabaseCompatibilityLevelTooLow = 42,
    DatabaseDelayedDurabilityNotForced = 43,
    BeckupCheckDefault = 44,
    BackupCompressionDefault = 45,
    OptimizeAdHocWorkloads = 46,
    DedicatedAdminConnection = 47,
    CheckInstanceTraceFlags = 48,
    /// <summary>
    /// This is the highest value; a member added after it without a number would get 50.
    /// </summary>
    CheckErrorLog = 49
}

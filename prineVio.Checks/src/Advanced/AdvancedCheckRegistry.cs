/*
 * Looks up built-in advanced checks by their type name. A static dictionary is filled once, when
 * the class is first used, by enumerating the BuiltIn iterator. Each check object is therefore
 * created once and shared by every caller of GetByCheckTypeName and All. The config-driven checks
 * (SpConfigureCheck and TempDbSettingCheck) appear several times with different constructor
 * arguments, so one class can back several check type names. Adding a check means adding one yield
 * line whose CheckTypeName is not already used, ignoring case.
 */
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// The catalog of built-in <see cref="IAdvancedCheck"/> implementations,
/// keyed case-insensitively by <see cref="IAdvancedCheck.CheckTypeName"/>.
/// </summary>
public static class AdvancedCheckRegistry
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so two checks whose names differ only in case count as
    /// duplicates. ToDictionary throws on a duplicate key, and because this runs in the static
    /// initializer the failure surfaces as a TypeInitializationException on first use of the
    /// registry.
    /// </summary>
    private static readonly Dictionary<string, IAdvancedCheck> _byName =
        BuiltIn().ToDictionary(c => c.CheckTypeName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A lazy iterator: nothing is constructed until ToDictionary enumerates it. That happens once,
    /// so each instance below exists once per process.
    /// </summary>
    private static IEnumerable<IAdvancedCheck> BuiltIn()
    {
        // Lookup goes by name, not by position, so the order of these yields only matters where a
        // caller walks All.
        yield return new DuplicateIndexCheck();
        yield return new OverlappingIndexCheck();
        yield return new TableNotUsedCheck();
        yield return new PotentialUniqueIndexCheck();
        yield return new WronglyNamedIndexCheck();
        yield return new UnindexedForeignKeyCheck();
        yield return new UniqueConstraintDuplicatedByIndexCheck();
        yield return new ClusteredKeySuitabilityCheck();
        yield return new SuggestedIndexCoveredByExistingCheck();
        yield return new DbccCheckdbOverdueCheck();
        yield return new DataPurityCheck();
        yield return new VlfCountHighCheck();
        yield return new OrphanedUsersCheck();
        yield return new DataFileCountCheck();
        yield return new AutoCloseCheck();
        yield return new AutoShrinkCheck();
        yield return new PageVerifyCheck();
        yield return new RecoveryModelCheck();
        yield return new AutoCreateStatsCheck();
        yield return new AutoUpdateStatsCheck();
        yield return new DelayedDurabilityCheck();
        yield return new CompatibilityLevelCheck();
        yield return new MaxMemoryLowCheck();
        yield return new MaxMemoryHighCheck();
        yield return new MaxDopCheck();
        yield return new CostThresholdCheck();
        yield return new BackupChecksumDefaultCheck();
        yield return new BackupCompressionDefaultCheck();
        yield return new AffinityTypeManualCheck();
        yield return new ForeignBackupCheck();
        yield return new ExistingBackupChainCheck();
        yield return new IndexFragmentedCheck();
        yield return new IndexNotUsedCheck();
        yield return new IndexRarelyUsedCheck();
        yield return new IndexUsedMoreThanClusteredCheck();
        yield return new DisabledIndexCheck();
        yield return new HypotheticalIndexCheck();
        yield return new IndexLockGranularityCheck();
        yield return new IndexWriteHeavyCheck();
        yield return new IndexUncompressedCheck();
        yield return new ColumnstoreDeletedRowsCheck();
        yield return new StaleStatisticsCheck();
        yield return new StatisticsNoRecomputeCheck();
        yield return new TempDbFileCountCheck();
        yield return new TempDbAutoCloseCheck();
        yield return new TempDbAutoShrinkCheck();
        yield return new AutoGrowthPercentCheck();
        yield return new AutoGrowthDisabledCheck();
        yield return new DataLogSameVolumeCheck();
        yield return new FileSizeMismatchCheck();
        yield return new DataFileFreeSpaceCheck();
        yield return new DatabaseUnavailableCheck();
        yield return new InvalidDatabaseOwnerCheck();
        yield return new HeapTableCheck();
        yield return new DisabledConstraintsCheck();
        yield return new DisabledForeignKeysCheck();
        yield return new IdentityNearMaxCheck();
        // One SpConfigureCheck instance per sp_configure option; the first argument becomes its
        // check type name and must be unique in this list. Here the mode FireWhenEqual with value
        // 1 reports the option while it is switched on.
        yield return new SpConfigureCheck("db.mssql.xp_cmdshell_enabled", "db.mssql.xp_cmdshell", "xp_cmdshell", "xp_cmdshell", 1, SpConfigureCheck.CompareMode.FireWhenEqual, 20,
            "xp_cmdshell allows execution of operating system commands from SQL Server — a significant security risk.");
        yield return new SpConfigureCheck("db.mssql.clr_integration_enabled", "db.mssql.clr_enabled", "clr enabled", "CLR integration", 1, SpConfigureCheck.CompareMode.FireWhenEqual, 16,
            "CLR integration is enabled. Disable if not actively used to reduce attack surface.");
        yield return new SpConfigureCheck("db.mssql.ole_automation_enabled", "db.mssql.ole_automation_procedures", "Ole Automation Procedures", "OLE Automation Procedures", 1, SpConfigureCheck.CompareMode.FireWhenEqual, 16,
            "OLE Automation allows COM object creation from T-SQL — disable unless required.");
        // The first two strings are identical here, while the other entries pass two different
        // strings; both are kept exactly as written.
        yield return new SpConfigureCheck("db.mssql.scan_for_startup_procs", "db.mssql.scan_for_startup_procs", "scan for startup procs", "Scan for startup procedures", 1, SpConfigureCheck.CompareMode.FireWhenEqual, 16,
            "Auto-execution of startup procedures may run unexpected code at SQL Server startup.");
        yield return new SpConfigureCheck("db.mssql.remote_access_enabled", "db.mssql.remote_access", "remote access", "Remote access (deprecated)", 1, SpConfigureCheck.CompareMode.FireWhenEqual, 16,
            "Remote access is a deprecated feature. Use linked servers instead.");
        yield return new OptimizeForAdhocWorkloadsCheck();
        yield return new ForcedParameterisationCandidateCheck();
        // Here FireWhenEqual is paired with 0, so the finding is raised when the option is off,
        // the reverse of the security options above.
        yield return new SpConfigureCheck("db.mssql.dedicated_admin_connection", "db.mssql.remote_admin_connections", "remote admin connections", "Remote DAC", 0, SpConfigureCheck.CompareMode.FireWhenEqual, 18,
            "Remote DAC is not enabled. It provides emergency access when SQL Server is unresponsive.");
        // This entry passes one more trailing argument (5) than the others, matching the 5-10
        // second range named in its message.
        yield return new SpConfigureCheck("db.mssql.blocked_process_threshold", "db.mssql.blocked_process_threshold", "blocked process threshold", "Blocked process threshold", 0, SpConfigureCheck.CompareMode.FireWhenEqual, 18,
            "Blocked process threshold is 0 — blocked process reports will not be captured. Set to 5-10 seconds.", 5);
        yield return new SpConfigureCheck("db.mssql.priority_boost_enabled", "db.mssql.priority_boost", "priority boost", "Boost SQL Server priority", 1, SpConfigureCheck.CompareMode.FireWhenEqual, 20,
            "SQL Server priority boost is enabled. This can cause OS instability and scheduling issues.");
        // FireWhenNotEqual with 0 raises the finding for any configured value other than the
        // default 0, for example 1024.
        yield return new SpConfigureCheck("db.mssql.index_create_memory", "db.mssql.index_create_memory_kb", "index create memory (KB)", "Index create memory", 0, SpConfigureCheck.CompareMode.FireWhenNotEqual, 16,
            "Index create memory has been manually configured. The default (0) allows SQL Server to self-tune.");
        yield return new IndexFillFactorCheck();
        // Each TempDbSettingCheck compares one tempdb database attribute against an expected value
        // and carries its own message and fix script, so new tempdb settings are added here as
        // data rather than as new classes.
        yield return new TempDbSettingCheck("db.mssql.tempdb_page_verify", "db.mssql.database.page_verify_option_desc", "Page Verify", "CHECKSUM", 20,
            "TempDB page verification is not set to CHECKSUM.", "ALTER DATABASE [tempdb] SET PAGE_VERIFY CHECKSUM WITH NO_WAIT;");
        // The expected value is null and compareToServerVersion is set, so the target level is
        // not fixed in the catalogue, and no script is supplied here.
        yield return new TempDbSettingCheck("db.mssql.tempdb_compatibility_level", "db.mssql.database.compatibility_level", "Compatibility Level", null, 16,
            "TempDB compatibility level does not match the server version.", compareToServerVersion: true);
        yield return new TempDbSettingCheck("db.mssql.tempdb_delayed_durability", "db.mssql.database.delayed_durability_desc", "Delayed Durability", "DISABLED", 16,
            "TempDB delayed durability is not disabled.", "ALTER DATABASE [tempdb] SET DELAYED_DURABILITY = DISABLED;");
        // For the bool settings the expected text is null and expectedBool: true gives the wanted
        // state.
        yield return new TempDbSettingCheck("db.mssql.tempdb_auto_create_stats", "db.mssql.database.is_auto_create_stats_on", "Auto Create Statistics", null, 18,
            "TempDB auto-create statistics is disabled.", "ALTER DATABASE [tempdb] SET AUTO_CREATE_STATISTICS ON;", expectedBool: true);
        yield return new TempDbSettingCheck("db.mssql.tempdb_auto_update_stats", "db.mssql.database.is_auto_update_stats_on", "Auto Update Statistics", null, 18,
            "TempDB auto-update statistics is disabled.", "ALTER DATABASE [tempdb] SET AUTO_UPDATE_STATISTICS ON;", expectedBool: true);
        // For the text settings, the expected string (here SIMPLE) is compared against the
        // attribute named in the second argument.
        yield return new TempDbSettingCheck("db.mssql.tempdb_recovery_model", "db.mssql.database.recovery_model_desc", "Recovery Model", "SIMPLE", 20,
            "TempDB recovery model is not SIMPLE. TempDB should always use SIMPLE recovery.", "ALTER DATABASE [tempdb] SET RECOVERY SIMPLE;");
        // Checks with their own classes resume here; their names come from each class's
        // CheckTypeName property.
        yield return new TempDbOwnerCheck();
        yield return new TempDbCollationCheck();
        yield return new TempDbLogFileCountCheck();
        yield return new TempDbFileSizeCheck();
        yield return new TempDbFreeSpaceCheck();
        yield return new TempDbSharedDiskCheck();
        yield return new TempDbContentionCheck();
        yield return new TempDbAutoGrowthDisabledCheck();
        yield return new DatabaseLogFileCountCheck();
        yield return new BadPagesCheck();
        yield return new SaAccountCheck();
        yield return new ConfigRunningMismatchCheck();
        yield return new AutoGrowthHappeningCheck();
        yield return new QueryStoreConfigCheck();
        yield return new SuggestedIndexCheck();
        yield return new DataTypeSuitabilityQuickCheck();
        yield return new DataTypeSuitabilityDeepCheck();
        yield return new RunningQueriesLongRunningCheck();
        yield return new SystemHealthDeadlocksCheck();
        yield return new SystemHealthBlockedProcessesCheck();
        yield return new ErrorLogSevereErrorsCheck();
        yield return new ErrorlogFailedLoginsCheck();
        yield return new ErrorlogIoStallsCheck();
    }

    /// <summary>
    /// Null or empty input returns null before the lookup; a null key passed to TryGetValue would
    /// throw. Matching ignores case: "DB.MSSQL.DB_AUTO_CLOSE" finds the AutoCloseCheck instance. An
    /// unknown name also returns null rather than throwing.
    /// </summary>
    public static IAdvancedCheck? GetByCheckTypeName(string checkTypeName)
        => string.IsNullOrEmpty(checkTypeName) || !_byName.TryGetValue(checkTypeName, out var check) ? null : check;

    /// <summary>
    /// Returns the dictionary's value collection, which holds one entry per distinct check type
    /// name. It is exposed through a read-only interface and holds the same shared instances that
    /// GetByCheckTypeName returns.
    /// </summary>
    public static IReadOnlyCollection<IAdvancedCheck> All => _byName.Values;
}

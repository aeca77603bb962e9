/*
 * Maps each advisor check to the slug of its documentation page, with a shared prefix and suffix
 * for building the page address. Nothing here joins the parts. The comment above URL_PREFIX shows
 * the intended shape: a slug between the prefix and the suffix. Because these values are const,
 * each one is copied into any assembly that uses it at compile time, so a changed slug reaches
 * callers only after they are rebuilt.
 */
namespace Advisor.Core.AdvisorProperties;

public class AdviseUrls
{
    // https://www.alvavan.com/docs/the-rule-source
    public const string URL_PREFIX = "https://www.alvavan.com/docs/";
    /// <summary>
    /// Goes after the slug, so every page address ends in this text. A slug used alone, without the
    /// prefix and suffix, is not a full address.
    /// </summary>
    public const string URL_SUFFIX = "-source";

    /// <summary>
    /// Slugs are lowercase, hyphenated path segments. A constant's name does not always match its
    /// slug, as in this case, so find a page by the value.
    /// </summary>
    public const string VERSION = "update-sql-server";
    public const string SUPPORT = "sql-server-supported";
    public const string PROFILER_RUNNING = "profiler-running";
    public const string CONFIGURATION_RUNNING_VALUES = "configuration-running-values";
    public const string PARALLELISM_COST_THRESHOLD = "parallelism-cost-threshold";
    public const string MAXDOP = "max-degree-of-parallelism";
    public const string MAX_MEMORY_GREATER_THAN_PHYSICAL = "maximum-memory-too-high";
    public const string MAX_MEMORY_LESS_THAN_RECOMMENDED = "maximum-memory-too-low";
    public const string OLD_BACKUPS = "old-backup-history";
    public const string MEMORY_MODEL = "memory-model";
    public const string LOW_MEMORY_WARNING = "low-memory";
    public const string TEMP_DB_FILE_COUNT = "tempdb-data-file-count";
    public const string TEMP_DB_ON_SHARED_DISK = "tempdb-on-shared-disk";
    public const string TEMP_DB_OWNER = "tempdb-owner";
    public const string TEMP_DB_COLLATION = "tempdb-collation";
    public const string TEMP_DB_CONTENTION = "tempdb-contention";
    /// <summary>
    /// This slug names two trace flags rather than echoing the constant name.
    /// </summary>
    public const string TEMP_DB_TRACEFLAG = "enable-tf1117-and-tf1118";
    public const string DATABASE_INSTANT_FILE_INITIALIZATION = "database-file-initialization-disabled";
    public const string IO_BOTTLENECK_DETECTED = "io-bottleneck-detected";
    public const string BACKUP_CHECKSUM_DEFAULT = "backup-checksum-setting";
    public const string BACKUP_COMPRESS_DEFAULT = "backup-compression-setting";
    public const string OPTIMIZE_FOR_ADHOC_WORK = "optimize-for-ad-hoc-workloads";
    public const string DEDICATED_ADMIN_CONNECTIONS = "remote-admin-connections";
    public const string INDEX_CREATE_MEMORY = "index-create-memory";
    public const string INDEX_FILL_FACTOR = "index-fill-factor-set";
    public const string FAILED_LOGIN = "failed-logins";
    /// <summary>
    /// The slug describes the finding that the default administrator account is still named sa. Go
    /// by this text rather than by the constant name.
    /// </summary>
    public const string SA_RENAMED = "default-system-administrator-account-is-sa";
    public const string CORES_PER_SOCKET = "cores-per-socket";
    public const string AFFINITY_TYPE = "affinity-type";
    public const string BOOST_SQL_PRIORITY = "boost-sql-priority";
    public const string CLR_INTEGRATION = "clr-integration";
    /// <summary>
    /// Unlike the other slugs, this one keeps an underscore, matching the SQL Server procedure
    /// name.
    /// </summary>
    public const string XP_CMDSHELL = "xp_cmdshell";
    public const string SCAN_FOR_STARTUP_PROCS = "scan-for-startup-procs";
    public const string REMOTE_ACCESS = "remote-access";
    public const string WORKER_THREADS = "worker-threads";
    public const string BLOCKED_PROCESS_THRESHOLD = "blocked-process-threshold";
    public const string OLE_AUTOMATION_PROCEDURES = "ole-automation-procedures";
    public const string TRACEFLAG_QUERY_STORE = "query-store-trace-flags";
    public const string TRACEFLAG_BACKUP_MESSAGES = "backup-messages";
    public const string AGENT_JOBS_NON_VALID_OWNERS = "agent-jobs-non-valid-owners";
    public const string ORPHANED_DISTRIBUTED_TRANSACTION = "orphaned-distributed-transaction-found";
    /// <summary>
    /// The slugs from here on cover database-level checks: options, files, users, integrity and
    /// backups.
    /// </summary>
    public const string AUTO_CLOSE = "database-auto-close";
    public const string AUTO_SHRINK = "auto-shrink-enabled";
    /// <summary>
    /// Shares its slug with AUTO_UPDATE_STATS, so both checks open the same page, which covers
    /// auto-create and auto-update statistics together.
    /// </summary>
    public const string AUTO_CREATE_STATS = "auto-update-or-auto-create-statistics-disabled";
    public const string PAGE_VERIFY_OPTION = "page-verification-option";
    public const string COMPATIBILITY_LEVEL = "database-compatibility-level";
    public const string DELAYED_DURABILITY = "delayed-durability-level";
    public const string DATABASE_FILE_COUNT = "database-file-count";
    public const string DATABASE_LOG_FILE_COUNT = "log-file-count";
    public const string DATABASE_FILE_AUTO_GROWTH = "database-file-autogrowth";
    public const string DATABASE_FILE_FREE_SPACE = "database-file-free-space";
    public const string DATABASE_FILE_EXCESSIVE_FREE_SPACE = "excessive-free-space-in-database-file";
    public const string DATABASE_FILE_DIFFERENT_SIZES = "database-files-of-differing-sizes";
    public const string ORPHANED_USER = "orphaned-user";
    public const string DATABASE_OWNER_INVALID = "invalid-database-owner";
    public const string AUTO_UPDATE_STATS = "auto-update-or-auto-create-statistics-disabled";
    public const string DATABASE_VLF_COUNT_HIGH = "high-vlf-count";
    public const string DATABASE_BAD_PAGES = "possible-data-corruption";
    public const string DBCC_CHECKDB = "dbcc-checkdb";
    public const string DATA_PURITY = "data-purity";
    public const string RECOVERY_MODEL = "database-recovery-model";
    public const string DB_AUTO_GROWTH_HAPPENING = "autogrowth-occurring";
    public const string DB_EMPTY_FILE_GROUP = "unused-file-group";
    public const string DB_QUERY_STORE_ISSUE = "query-store-disabled-misconfigured-failed-or-close-to-failing";
    public const string DB_DATA_AND_LOG_FILE_ON_SAME_VOLUME = "data-and-log-files-on-same-volume";
    public const string DB_FULL_MODE_NO_RECENT_LOG_BACKUP = "no-recent-transaction-log-backup";
    /// <summary>
    /// Table, column and index checks follow.
    /// </summary>
    public const string DEPRECATED_DATA_TYPES = "deprecated-column-types";
    public const string WRONGLY_NAMED_INDEXES = "index-names";
    public const string DEFAULT_FILL_FACTOR = "fill-factor-value-is-same-as-default";
    /// <summary>
    /// Has the same slug as INDEX_FILL_FACTOR, so both constants point at one page.
    /// </summary>
    public const string FILL_FACTOR = "index-fill-factor-set";
    public const string NO_CLUSTERED_INDEX = "no-clustered-index";
    public const string DISABLED_INDEX = "disabled-index";
    public const string HYPOTHETICAL_INDEX = "hypothetical-index";
    public const string INDEX_NOT_USED = "unused-index";
    public const string INDEX_USED_LITTLE = "little-used-index";
    public const string INDEX_USED_MORE_THAN_CLUSTER = "index-used-more-than-the-clustered";
    /// <summary>
    /// The slug mentions overlapping indexes, but OVERLAPPING_INDEXES has a separate slug that uses
    /// the word superseded.
    /// </summary>
    public const string DUPLICATE_INDEXES = "duplicate-or-overlapping-index";
    public const string OVERLAPPING_INDEXES = "superseded-index";
    public const string FRAGMENTED_INDEX = "fragmented-index";
    public const string POTENTIAL_UNIQUE_INDEX = "potentially-unique-index";
    public const string SUGGESTED_INDEX = "suggested-index";
    public const string TABLE_NOT_USED = "unused-empty-table";
    public const string IDENTITY_NEAR_MAX = "identity-column-near-max";
    public const string TABLE_DISABLED_CONSTRAINT = "disabled-check-constraint";
    public const string TABLE_DISABLED_FOREIGN_KEY = "disabled-foreign-key";
}

/*
 * Collects the string keys by which advisor profile settings are named, as constants so that
 * callers share one spelling. The key text is what identifies a setting, and several keys differ
 * from their constant names.
 */
namespace Advisor.Core.Configuration;

public static class AdviseProfileSetting
{
    public const string SETTING_ADVISE_INDEX_USAGE_PERCENT_CUTOFF = "AdviseIndexUsagePercentCutoff";
    public const string SETTING_ADVISE_INDEX_FRAGMENTATION_PERCENT_CUTOFF = "AdviseIndexFragmentationPercentCutoff";
    public const string SETTING_ADVISE_INDEX_FRAGMENTATION_PAGE_COUNT_CUTOFF = "AdviseIndexFragmentationPageCountCutoff";
    public const string SETTING_ADVISE_INDEX_MISSING_IMPACT_CUTOFF = "AdviseIndexMissingImpactCutoff";
    /// <summary>
    /// Both name-checking keys end in 2, so they are distinct from any key without that ending.
    /// </summary>
    public const string SETTING_ADVISE_INDEX_NAME_CHECKING_SELECTED_SCRIPT = "AdviseIndexNameChecking2";
    public const string SETTING_ADVISE_INDEX_NAME_CHECKING_CUSTOM_SCRIPT = "AdviseIndexNameCustomScript2";
    public const string SETTING_ADVISE_ERROR_LOG_FAILED_LOGIN_PERIOD = "AdviseErrorLogFailedLoginPeriod";
    public const string SETTING_ADVISE_ERROR_LOG_IO_BOTTLENECK_PERIOD = "AdviseErrorLogIOBottleneckPeriod";
    public const string SETTING_ADVISE_DISABLED_CHECK_NAMES = "AdviseDisabledCheckNames";
    public const string SETTING_ADVISE_DAYS_BACK_TO_LOOK_FOR_AUTOGROWTH = "AdviseDaysBackToLookForAutoGrowth";
    /// <summary>
    /// The key writes DBCCCHECKDB as one run of letters.
    /// </summary>
    public const string SETTING_ADVISE_DAYS_BACK_TO_LOOK_DBCC_CHECKDB = "AdviseDaysBackToLookForDBCCCHECKDB";
    public const string SETTING_ADVISE_DAYS_BACK_TO_HIGHLIGHT_BACKUP_HISTORY = "AdviseDaysBackToHighlightBackupHistory";
    public const string SETTING_ADVISE_IDENTITY_PERCENT_WARNING = "AdviseIdentityPercentWarning";
    public const string SETTING_ADVISE_MINUTES_FOR_RECENT_TRANSACTION_LOG_BACKUP = "AdviseMinutesBackForTransactionLogBackup";
    /// <summary>
    /// This key is separate from AdviseDisabledCheckNames, so ignored checks and disabled checks
    /// are stored apart.
    /// </summary>
    public const string SETTING_ADVISE_IGNORED_CHECKS = "AdviseIgnoredChecks";
}

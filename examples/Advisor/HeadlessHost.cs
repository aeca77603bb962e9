/*
 * Gives AdviseRunner every host service it asks for from one object: the class implements seven
 * host interfaces, so the caller can pass the same instance for each. Views are accepted and then
 * dropped, and dialog calls add a line of text to Messages. Option defaults are read from the
 * static Options table and saved back to it. Progress results collect in a locked list that
 * HadAnyFailures scans. Runner and Report hold null until the caller assigns them.
 */
using Advisor.Core.Check;
using Advisor.Core.Options;
using Advisor.Core.Reporting;
using Advisor.Core.Runner;
using Advisor.Core.SettingManager;
using Advisor.Core.Telemetry;
using Alvavan.Shared.Configuration;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Models;
using Alvavan.Shared.UserInterfaceManager;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Examples.Advisor;

/// <summary>
/// The parts of the host program that AdviseRunner takes from its caller, without a window: views
/// record what they are given, dialogs print, settings come from a fixed table.
/// </summary>
public sealed class HeadlessHost : IUserInterfaceManager, IDialogManagerFactory, IDialogManager, ISettingManager,
    ITelemetryHelper, IAdviseResultsView, IAdviseProgressView
{
    // The values a user would have chosen for the checks' options.
    private static readonly Dictionary<string, object> Options = new()
    {
        ["AdviseDaysBackToHighlightBackupHistory"] = 30,
        ["AdviseErrorLogIOBottleneckPeriod"] = 7,
        ["AdviseErrorLogFailedLoginPeriod"] = 7,
        ["AdviseDaysBackToLookForDBCCCHECKDB"] = 7,
        ["AdviseDaysBackToLookForAutoGrowth"] = 7,
        ["AdviseMinutesBackForTransactionLogBackup"] = 60,
        ["AdviseIndexMissingImpactCutoff"] = 50,
        ["AdviseIndexUsagePercentCutoff"] = 1.0,
        ["AdviseIndexFragmentationPercentCutoff"] = 30.0,
        ["AdviseIndexFragmentationPageCountCutoff"] = 1000,
        ["AdviseIdentityPercentWarning"] = 80,
    };

    /// <summary>
    /// AddResult and HadAnyFailures both lock this list before they touch it.
    /// </summary>
    private readonly List<AdviseProgressResult> _progress = [];

    public AdviseRunner Runner { get; set; } = null!;
    public AdviseReport Report { get; set; } = null!;
    public IReadOnlyList<AdviseProgressResult> Progress => _progress;
    public List<string> Messages { get; } = [];

    public bool AddView(IView view, string tabGroup, bool select) => true;
    public bool ReplaceView(IView oldView, IView newView, bool select) => true;
    /// <summary>
    /// With addTimestamp the local time is appended to the second, as year-month-day
    /// hour:minute:second; without it desc comes back unchanged.
    /// </summary>
    public string GenerateUniqueName(string desc, bool addTimestamp) => addTimestamp ? $"{desc} {DateTime.Now:yyyy-MM-dd HH:mm:ss}" : desc;

    /// <summary>
    /// Returns this same object, so every dialog the runner opens writes into the one Messages
    /// list.
    /// </summary>
    public IDialogManager Create() => this;
    public void ShowPropertiesDialog(IDatabaseObject dbObject) => Messages.Add(dbObject.GetDesc(null));
    public void ShowCompareDialog(string text, List<Index> indexes, List<string> titles) => Messages.Add(text);
    public void ShowSqlDialog(string sql, string title, Server server) => Messages.Add(title + ": " + sql);
    public void ShowError(string errorMessage) => Messages.Add("error: " + errorMessage);

    /// <summary>
    /// Indexes Options by the parameter's ProfileSetting, so a setting missing from the table
    /// throws KeyNotFoundException. SaveValueToSettings adds or overwrites an entry, and because
    /// the table is static, every instance sees the new value on later reads.
    /// </summary>
    public object GetDefaultFromSettings(IAdviseOptionParameter adviseOptionParameter) => Options[adviseOptionParameter.ProfileSetting];
    public void SaveValueToSettings(object value, string profileSetting) => Options[profileSetting] = value;
    /// <summary>
    /// Returns the set unchanged, so no check is removed as disabled.
    /// </summary>
    public HashSet<AdvisorCheck> FilterChecksRemoveDisabled(HashSet<AdvisorCheck> checks) => checks;
    /// <summary>
    /// Only this setting name gives a value; any other profile setting reads as empty text.
    /// </summary>
    public string GetProfileSetting(string setting) => setting == "AdviseIndexNameChecking2" ? IndexNameGenerator.DEFAULT_1 : "";
    public string GetApplicationSetting(string setting) => setting == "SendLogsAutomatically" ? "Never" : "";
    public void HandleSettingChange(EventHandler<SettingChangedArgs> settingChangedHandler) { }
    public bool IsDebug() => false;

    public void AdviseRun(AdviseJob job) { }

    public void AddResult(AdviseProgressResult result) { lock (_progress) _progress.Add(result); }
    public void StopAnimationForError(string msg) => Messages.Add("stopped: " + msg);
    /// <summary>
    /// True when any recorded result ended FAILED or ERROR; false when nothing has been recorded
    /// yet.
    /// </summary>
    public bool HadAnyFailures() { lock (_progress) return _progress.Any(p => p.State is Alvavan.Shared.Enums.ExecutionState.FAILED or Alvavan.Shared.Enums.ExecutionState.ERROR); }
}

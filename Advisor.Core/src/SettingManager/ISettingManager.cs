using System;
using System.Collections.Generic;
using Advisor.Core.Check;
using Advisor.Core.Options;
using Alvavan.Shared.Configuration;

namespace Advisor.Core.SettingManager;

/// <summary>
/// The Setting manager, anything that is a setting needs to now go through here.
/// </summary>
public interface ISettingManager
{
    /// <summary>
    /// Returns the stored value for the option, or its default.
    /// </summary>
    object GetDefaultFromSettings(IAdviseOptionParameter adviseOptionParameter);
    void SaveValueToSettings(object value, string profileSetting);
    /// <summary>
    /// Returns the checks left after removing the ones the user has disabled.
    /// </summary>
    HashSet<AdvisorCheck> FilterChecksRemoveDisabled(HashSet<AdvisorCheck> checks);
    string GetProfileSetting(string setting);
    string GetApplicationSetting(string setting);
    /// <summary>
    /// Registers a handler that is called when a setting changes.
    /// </summary>
    void HandleSettingChange(EventHandler<SettingChangedArgs> settingChangedHandler);

    bool IsDebug();
}

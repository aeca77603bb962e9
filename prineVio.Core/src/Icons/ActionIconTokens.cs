namespace prineVio.Core.Icons;

/// <summary>
/// The agreed Material Symbols token for each <see cref="ActionIconConcept"/>. Surfaces render it as
/// <c>&lt;span class="material-symbols-outlined"&gt;{token}&lt;/span&gt;</c>.
/// </summary>
public static class ActionIconTokens
{
    /// <summary>The token for <paramref name="concept"/>.</summary>
    public static string GetToken(ActionIconConcept concept) => TokenByConcept[concept];

    /// <summary>Canonical concept→token map. It is a <c>Dictionary</c> keyed on the enum.</summary>
    public static IReadOnlyDictionary<ActionIconConcept, string> TokenByConcept { get; } =
        new Dictionary<ActionIconConcept, string>
        {
            [ActionIconConcept.Connect]          = "power",
            [ActionIconConcept.Disconnect]       = "power_off",
            [ActionIconConcept.Discover]         = "travel_explore",
            [ActionIconConcept.Add]              = "add",
            [ActionIconConcept.Amend]            = "edit",
            [ActionIconConcept.Duplicate]        = "content_copy",
            [ActionIconConcept.Delete]           = "delete",
            [ActionIconConcept.Tags]             = "sell",
            [ActionIconConcept.Security]         = "lock",
            [ActionIconConcept.AnalyseNow]       = "insights",
            [ActionIconConcept.SyncNow]          = "cloud_sync",
            [ActionIconConcept.Refresh]          = "refresh",
            [ActionIconConcept.CopyName]         = "content_copy",
            [ActionIconConcept.OpenInWeb]        = "open_in_new",
            [ActionIconConcept.Advisor]          = "psychology",
            [ActionIconConcept.Snapshot]         = "photo_camera",
            [ActionIconConcept.OpenScript]       = "code",
            [ActionIconConcept.Category]         = "category",
            [ActionIconConcept.Severity]         = "priority_high",
            [ActionIconConcept.SortBy]           = "sort",
            [ActionIconConcept.SelectAll]        = "select_all",
            [ActionIconConcept.InvertSelection]  = "swap_horiz",
            [ActionIconConcept.ClearSelection]   = "clear",
            [ActionIconConcept.Compare]          = "compare",
            [ActionIconConcept.Stop]             = "stop",
            [ActionIconConcept.DifferencesOnly]  = "filter_alt",
            [ActionIconConcept.ChildObjects]     = "folder_open",
            [ActionIconConcept.Done]             = "done",
            [ActionIconConcept.Ignored]          = "visibility_off",
            [ActionIconConcept.OnlyIssues]       = "filter_alt",
        };
}

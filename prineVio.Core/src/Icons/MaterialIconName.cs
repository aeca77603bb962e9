/*
 * Holds Material Symbols icon names as public string constants. Each value is the lowercase,
 * underscore-separated ligature text that the icon font turns into a glyph. Nothing in the class
 * checks a value against the font, so a misspelt name is not caught here. Because these are const
 * fields, C# copies each value into every assembly that references it, so a changed value reaches
 * callers only after they are rebuilt.
 */
namespace prineVio.Core.Icons;

/// <summary>
/// Material Symbols — single source of truth for icon names across prineVio UI and NAV_GUIDE.
/// Every string literal passed to the Icon atom must use one of these constants.
/// </summary>
public static class MaterialIconName
{
    /// <summary>
    /// The string value, not the C# member name, picks the glyph. Renaming a constant leaves the
    /// rendered icon as it was, while editing a value changes the icon at every use.
    /// </summary>
    public const string Storage = "storage";
    public const string TableChart = "table_chart";
    public const string TableRows = "table_rows";
    public const string Sort = "sort";
    public const string AccountTree = "account_tree";
    public const string Computer = "computer";
    public const string SmartToy = "smart_toy";
    public const string Settings = "settings";
    public const string Work = "work";
    /// <summary>
    /// The value is kept exactly as the font spells it, suffix included. Shortening it to match the
    /// member name would point at a different ligature.
    /// </summary>
    public const string ChecklistRtl = "checklist_rtl";
    public const string Stairs = "stairs";
    public const string Schedule = "schedule";
    public const string HourglassEmpty = "hourglass_empty";
    public const string NotificationsActive = "notifications_active";
    public const string SupportAgent = "support_agent";
    public const string Hub = "hub";
    /// <summary>
    /// Sync, SyncAlt and CloudSync are three separate names, not aliases. Each one draws its own
    /// glyph.
    /// </summary>
    public const string Sync = "sync";
    /// <summary>
    /// Folder and FolderOpen, like Power and PowerOff, are separate glyphs. Switching between them
    /// is the caller's choice.
    /// </summary>
    public const string Folder = "folder";
    public const string Circle = "circle";
    /// <summary>Server/runtime glyphs (agent runtime card, data path status).</summary>
    public const string Dns = "dns";
    public const string Task = "task";
    public const string NotificationImportant = "notification_important";
    public const string SyncAlt = "sync_alt";
    public const string HelpOutline = "help_outline";
    public const string Power = "power";
    public const string TravelExplore = "travel_explore";
    /// <summary>Filter control; also used on Recommendations where risk filter appears.</summary>
    public const string FilterAlt = "filter_alt";
    public const string PowerOff = "power_off";
    public const string Add = "add";
    public const string Edit = "edit";
    public const string ContentCopy = "content_copy";
    public const string Delete = "delete";
    public const string Sell = "sell";
    public const string Lock = "lock";
    public const string Insights = "insights";
    public const string CloudSync = "cloud_sync";
    public const string Refresh = "refresh";
    public const string OpenInNew = "open_in_new";
    public const string Category = "category";
    public const string PriorityHigh = "priority_high";
    public const string SelectAll = "select_all";
    public const string SwapHoriz = "swap_horiz";
    /// <summary>
    /// Clear, Cancel and Close mean similar things but hold different values, so each one renders
    /// its own icon.
    /// </summary>
    public const string Clear = "clear";
    public const string Done = "done";
    public const string VisibilityOff = "visibility_off";
    public const string Psychology = "psychology";
    public const string PhotoCamera = "photo_camera";
    public const string Code = "code";
    public const string Compare = "compare";
    public const string Stop = "stop";
    public const string FolderOpen = "folder_open";
    public const string NoteAdd = "note_add";
    public const string Save = "save";
    public const string PlayArrow = "play_arrow";
    public const string Rule = "rule";
    public const string FormatAlignLeft = "format_align_left";
    public const string Shield = "shield";
    public const string Speed = "speed";
    public const string Bookmarks = "bookmarks";
    public const string MenuBook = "menu_book";
    public const string InstallDesktop = "install_desktop";
    public const string Policy = "policy";
    public const string Update = "update";
    public const string Cancel = "cancel";
    public const string Replay = "replay";
    public const string Close = "close";
    public const string Home = "home";
    /// <summary>
    /// ArrowBack and ArrowForward are fixed names, and no member of this class swaps them by text
    /// direction.
    /// </summary>
    public const string ArrowBack = "arrow_back";
    public const string ArrowForward = "arrow_forward";
    public const string Badge = "badge";
    public const string SystemUpdate = "system_update";
    public const string NewReleases = "new_releases";
    public const string Info = "info";
    public const string Public = "public";
    public const string Groups = "groups";
}

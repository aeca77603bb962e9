namespace prineVio.Core.Icons;

/// <summary>
/// The closed set of user-action concepts that appear as an icon button across the surfaces.
/// A surface never names an icon token string directly. It names one of these concepts and
/// resolves it against <see cref="ActionIconTokens"/>.
/// </summary>
public enum ActionIconConcept
{
    /// <summary>Open a database connection.</summary>
    Connect,
    /// <summary>Close a database connection.</summary>
    Disconnect,
    /// <summary>Discover/enumerate available databases or resources.</summary>
    Discover,
    /// <summary>Create a new record.</summary>
    Add,
    /// <summary>Edit an existing record.</summary>
    Amend,
    /// <summary>Duplicate an existing record.</summary>
    Duplicate,
    /// <summary>Destroy an existing record.</summary>
    Delete,
    /// <summary>Tag/categorise a record.</summary>
    Tags,
    /// <summary>Security/access control.</summary>
    Security,
    /// <summary>Run an analysis on current data.</summary>
    AnalyseNow,
    /// <summary>Acquire/pull fresh data from the remote source.</summary>
    SyncNow,
    /// <summary>Reload current data without a full re-acquire.</summary>
    Refresh,
    /// <summary>Copy a record's unique name to the clipboard.</summary>
    CopyName,
    /// <summary>Open something in another surface.</summary>
    OpenInWeb,
    /// <summary>Run the advisor over a response.</summary>
    Advisor,
    /// <summary>Save/capture a point-in-time copy of a resource.</summary>
    Snapshot,
    /// <summary>Open/show the script.</summary>
    OpenScript,
    /// <summary>Category grouping.</summary>
    Category,
    /// <summary>Severity grouping.</summary>
    Severity,
    /// <summary>Sort the listing.</summary>
    SortBy,
    /// <summary>Select all.</summary>
    SelectAll,
    /// <summary>Invert the current selection.</summary>
    InvertSelection,
    /// <summary>Clear the current selection.</summary>
    ClearSelection,
    /// <summary>A script/step that has completed.</summary>
    Done,
    /// <summary>Ignore/dismiss.</summary>
    Ignored,
    /// <summary>Show only the issues — hide clean rows.</summary>
    OnlyIssues,
    /// <summary>Compare items.</summary>
    Compare,
    /// <summary>Cancel the work in progress.</summary>
    Stop,
    /// <summary>Show only the differences from a comparison.</summary>
    DifferencesOnly,
    /// <summary>Expand an object row to reveal its child objects.</summary>
    ChildObjects,
}

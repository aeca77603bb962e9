namespace CommonUI.Components;


/// <summary>
/// The settings-page geometry, as numbers.
/// </summary>
public static class SettingsLayout
{
    /// <summary>Page edge: the inset of a tab page's content area.</summary>
    public const int PageMargin = 16;

    /// <summary>Vertical distance between stacked group boxes.</summary>
    public const int BetweenGroups = 12;


    /// <summary>Inset inside a group box.</summary>
    public const int GroupPadding = 12;

    /// <summary>Top inset inside a group box.</summary>
    public const int GroupTopPadding = 8;

    /// <summary>
    /// Default gap between neighbouring controls; ButtonPanelTopPadding is based on it.
    /// </summary>
    public const int ControlSpacing = 8;

    /// <summary>
    /// Vertical pitch of stacked checkboxes. It matches the 26px step RadioGroupBuilder uses
    /// vertically.
    /// </summary>
    public const int CheckboxVerticalSpacing = 26;

    /// <summary>Horizontal gap between the end of a manual label and the control docked right of it.</summary>
    public const int LabelControlGap = 8;


    /// <summary>The common group-box content width.</summary>
    public const int StandardGroupWidth = 560;

    /// <summary>The common label-column width.</summary>
    public const int LabelWidth = 140;

    /// <summary>Height of a single text box or combo.</summary>
    public const int ControlHeight = 21;
    /// <summary>
    /// Height of a single checkbox.
    /// </summary>
    public const int CheckboxHeight = 20;

    /// <summary>Height of a button.</summary>
    public const int ButtonHeight = 25;

    /// <summary>Indent for a description label under the widget it describes.</summary>
    public const int DescriptionIndent = 18;

    /// <summary>Wrap width of a description label.</summary>
    public const int DescriptionMaxWidth = 500;

    /// <summary>Height of a button panel: <c>ButtonHeight</c> + 25.</summary>
    public const int ButtonPanelHeight = 50;
    /// <summary>
    /// Matches the 7px margin ButtonHelper gives each button.
    /// </summary>
    public const int ButtonMargin = 7;
    /// <summary>
    /// 8 + 3 = 11, the same top padding TableBuilder gives its toolbar.
    /// </summary>
    public const int ButtonPanelTopPadding = ControlSpacing + 3;
}

/*
 * A Krypton check button that auto-sizes to its content and shows disabled images lightened. A
 * preset ButtonSize sets its minimum size, and its preferred size is the base result passed
 * through AfButtonContentFloor.Apply.
 */
using System.ComponentModel;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// # Purpose
/// Provides AfToggleButton.
/// </summary>
public class AfToggleButton : KryptonCheckButton
{
    private AfButtonSize _buttonSize;
    public AfToggleButton()
    {
        this.AutoSize = true;
        this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.StateDisabled.Content.Image.Effect = PaletteImageEffect.Light;
    }

        [Category("Layout")]
    [Description("Predefined button size for consistent UI appearance")]
    [DefaultValue(AfButtonSize.NONE)]
    public AfButtonSize ButtonSize
    {
        get => _buttonSize;
        set
        {
            _buttonSize = value;
            // Every ButtonSize assignment also overwrites MinimumSize, so GrowAndShrink
            // auto-sizing cannot shrink the button below the preset.
            this.MinimumSize = value.ToSize();
        }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var baseSize = base.GetPreferredSize(proposedSize);
        // Auto-sizing uses this adjusted size, computed from the current text and image.
        return AfButtonContentFloor.Apply(baseSize, this.Values.Text, this.Values.Image);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
    }

    /// <summary>
    /// The search starts at Parent, not at the button itself.
    /// </summary>
    public Form? GetParentForm() => AfButton.FindParentForm(this.Parent);

}

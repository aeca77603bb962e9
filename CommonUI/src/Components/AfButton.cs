using System;
using System.Drawing;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Generic button component that displays text by default with no tooltip.
/// The tooltip, header text, and appearance can be customized by the consuming application.
/// </summary>
public class AfButton : KryptonButton
{
    private AfButtonSize _buttonSize = AfButtonSize.NONE;

    /// <summary>
    /// Initializes a new instance of the <see cref="AfButton"/> class.
    /// </summary>
    public AfButton()
    {
        // Enable auto-sizing (Krypton doesn't respect Size property alone)
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Initialize with empty text
        // Parent applications should set the text as needed
        this.Text = string.Empty;

        // A disabled button draws its image lightened, so an icon-only button still reads as
        // inactive when it has no text to grey out.
        StateDisabled.Content.Image.Effect = PaletteImageEffect.Light;
    }

    /// <summary>
    /// Creates a square icon-only button with no text.
    /// </summary>
    /// <param name="image">Glyph to display (required).</param>
    /// <param name="size">Must be an icon size; <see cref="AfButtonSize.NONE"/> is rejected.</param>
    /// <param name="tooltipHeading">Optional tooltip header text.</param>
    /// <param name="tooltipDescription">Optional tooltip body text.</param>
    public static AfButton IconOnly(
        Image image,
        AfButtonSize size = AfButtonSize.ICON_30x30,
        string tooltipHeading = null,
        string tooltipDescription = null)
    {
        ArgumentNullException.ThrowIfNull(image);

        // ToSize returns Size.Empty for NONE and for any undefined enum value, so this single
        // IsEmpty check rejects both.
        Size px = size.ToSize();
        if (px.IsEmpty)
        {
            throw new ArgumentOutOfRangeException(nameof(size), size,
                "An icon-only button needs a named size; AfButtonSize.NONE states none.");
        }

        // Setting ButtonSize also sets MinimumSize to the same square, so the Size below and any
        // later layout cannot shrink the button under it.
        AfButton b = new AfButton { ButtonSize = size };
        b.Values.Image = image;
        b.Values.Text = string.Empty;

        // Krypton won't shrink below its own natural metrics, so pin the final square.
        b.AutoSize = false;
        // This must come after AutoSize is turned off. With auto-sizing still on, Krypton would
        // replace this size with its own measured one.
        b.Size = px;

        // Tooltips are switched on only when at least one text is given. A missing heading or
        // description becomes an empty string rather than null.
        if (tooltipHeading is not null || tooltipDescription is not null)
        {
            b.ToolTipValues.EnableToolTips = true;
            b.ToolTipValues.Heading = tooltipHeading ?? string.Empty;
            b.ToolTipValues.Description = tooltipDescription ?? string.Empty;
        }
        return b;
    }

    /// <summary>
    /// Gets or sets the button size. Automatically sets MinimumSize to match the predefined size.
    /// </summary>
    [System.ComponentModel.Category("Layout")]
    [System.ComponentModel.Description("Predefined button size for consistent UI appearance")]
    [System.ComponentModel.DefaultValue(AfButtonSize.NONE)]
    public AfButtonSize ButtonSize
    {
        get { return _buttonSize; }
        set
        {
            _buttonSize = value;
            MinimumSize = value.ToSize(); // NONE -> Size.Empty
        }
    }

    /// <summary>
    /// Krypton ignores Values.Image in its size math, so a glyph-only (icon, no text)
    /// button keeps a floored square at any DPI scale. Icon-glyph buttons only.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        // The raw Values.Text still holds '&' mnemonic markers. The floor strips them itself, so
        // "&" alone still counts as a glyph-only button.
        return AfButtonContentFloor.Apply(
            base.GetPreferredSize(proposedSize), base.Values.Text, base.Values.Image);
    }

    /// <summary>
    /// Overrides OnHandleCreated to ensure proper setup.
    /// No default tooltip text is set - parent applications control the tooltip.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // Don't set default tooltip text here
    }



    /// <summary>
    /// Gets the parent form for this button.
    /// </summary>
    /// <returns>The parent form, or null if not found.</returns>
    public Form? GetParentForm()
    {
        return FindParentForm(Parent);
    }

    /// <summary>
    /// Helper method to find parent form.
    /// </summary>
    /// <param name="control">Control to check.</param>
    /// <returns>Parent form or null.</returns>
    public static Form? FindParentForm(Control control)
    {
        // Walks up the Parent chain and returns the first Form it meets. It returns null for a
        // control that is not yet placed on a form.
        if (control == null)
            return null;

        if (control is Form form)
            return form;

        return FindParentForm(control.Parent);
    }
}

using System;
using System.ComponentModel;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Convenience button for Cancel actions (no icons by default).
/// </summary>
public class AfButtonCancel : AfButton
{
    private const string DefaultText = "&Cancel";

    /// <summary>
    /// Initializes a new instance of the <see cref="AfButtonCancel"/> class.
    /// </summary>
    public AfButtonCancel()
    {
        // Disable AutoSize to prevent Krypton from overriding our Size
        AutoSize = false;

        // Set predefined size for portable consistency
        // CRITICAL: Set both ButtonSize property AND Size explicitly!
        ButtonSize = AfButtonSize.BUTTON_75X25;
        // With AutoSize off, ButtonSize only sets MinimumSize, which is a floor. This line fixes
        // the actual size at 75x25.
        Size = AfButtonSize.BUTTON_75X25.ToSize();

        // Make the button more visible with proper styling
        this.ButtonStyle = ButtonStyle.FormClose;

        // Set as Cancel (DialogResult = DialogResult.Cancel)
        DialogResult = DialogResult.Cancel;
    }

    /// <summary>
    /// Gets or sets the text associated with the button.
    /// </summary>
    [DefaultValue(DefaultText)]
    public override string Text
    {
        get => base.Text;
        set => base.Text = value;
    }

    /// <summary>
    /// Overrides OnCreateControl to ensure proper setup.
    /// </summary>
    protected override void OnCreateControl()
    {
        base.OnCreateControl();

        // Only set default text if no custom text has been set
        if (string.IsNullOrEmpty(this.Text) ||
            this.Text.StartsWith("aaButton") ||
            this.Text.StartsWith("afButton"))
        {
            // OnCreateControl runs once, when the handle is first created. Text that is empty or
            // still begins with "aaButton"/"afButton" becomes "&Cancel". Custom text such as
            // "&Close" is kept.
            this.Text = DefaultText;
        }

        if (!DesignMode)
        {
            Form? form = FindForm();
            // This is skipped in the designer, so CancelButton is not written into the host form's
            // layout. When no form is found yet, nothing is assigned and Esc does not trigger this
            // button.
            form?.CancelButton = this;
        }
    }
}

using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;

namespace CommonUI.Components;

/// <summary>
/// Custom text box object to minimize subsequent effort.
/// </summary>
public class AfNumberBox : AfTextBox
{
    /// <summary>
    /// Holds any designer components so Dispose can release them with the box.
    /// </summary>
    private IContainer components = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="AfNumberBox" /> class.
    /// Constructor.
    /// </summary>
    public AfNumberBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gets or sets whether the wildcard (*) is allowed, may only be done programmatically.
    /// </summary>
    [Browsable(true)]
    [DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool AllowWildcard { get; set; } = false;

    /// <summary>
    /// Capture the key pressed event.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Base handlers run first, and keys are filtered afterwards by setting Handled.
        base.OnKeyPress(e);

        // Get decimal and negative sign, just in case they are not '.' and '-'
        NumberFormatInfo numberFormatInfo = CultureInfo.CurrentCulture.NumberFormat;
        // Uses the current culture's negative sign, which may differ from '-'.
        string key = e.KeyChar.ToString();

        // Only allow digits, sign, and control keys
        if (char.IsDigit(key, 0))
        {
            return;
        }

        // Ensure negative sign is only at the beginning of the text and only used once
        if (SelectionStart == 0 && key.Equals(numberFormatInfo.NegativeSign, StringComparison.Ordinal))
        {
            // The sign is accepted only at caret position 0; nothing here stops a second sign
            // there or a digit placed before it.
            return;
        }

        // Allow wildcard if AllowWildcard is true
        if (AllowWildcard && key.Equals("*", StringComparison.Ordinal))
        {
            return;
        }

        // Allow paste/copy
        if (e.KeyChar == 22 || e.KeyChar == 3)
        {
            // Ctrl+V and Ctrl+C arrive as control chars 22 and 3 and pass only with Control held.
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                return;
            }
        }

        // backspace
        if (e.KeyChar == 8)
        {
            // Backspace is char 8; other control keys such as Ctrl+X are blocked.
            return;
        }

        // Unhandled chars result in no change in text box
        e.Handled = true;
    }
    /// <summary>
    /// Convenient helper get and set property for handling TextBox string to Int conversion.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int? TextAsInt
    {
        get
        {
            string s = Text;

            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            // Text that cannot be parsed, such as a wildcard or a lone sign, or values out of
            // Int32 range, yield null.
            return int.TryParse(s, out int result) ? result : null;
        }
        set
        {
            if (value.HasValue)
            {
                Text = value.ToString();
            }
            else
            {
                Text = "";
            }
        }
    }
    protected override void WndProc(ref Message m)
    {
        // Paste message: the paste is dropped unless the whole clipboard text parses as an int; a
        // plus or minus sign is only allowed at the start of the box.
        if (m.Msg == 0x0302)
        {
            string text = Clipboard.GetText();

            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (text.Contains('+') && SelectionStart != 0)
            {
                return;
            }
            if (!int.TryParse(text, out int number))
            {
                return;
            }
            if (number < 0 && SelectionStart != 0)
            {
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
    }
}

using System.Windows.Forms;

namespace CommonUI.Components;

/// <summary> 
/// Used by the UX to return user input validation errors.
/// </summary>
public class ValidationError(Control ctrl, string err)
{
    /// <summary>
    /// The control to blame, so the UI can focus or highlight it next to the message.
    /// </summary>
    public Control   Ctrl { get; } = ctrl;
    public string  Err { get; }  = err;
}

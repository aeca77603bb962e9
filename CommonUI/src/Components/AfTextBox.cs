using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms.Design;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// A Krypton text box that selects all of its text when it receives focus.
/// </summary>
public class AfTextBox : KryptonTextBox
{
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Selecting is deferred until the focus message has finished, so a mouse click that
        // brought focus does not leave the caret in place of the selection.
        base.BeginInvoke(new Action(base.SelectAll));
    }
}

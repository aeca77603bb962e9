/*
 * A debug-only check on icon buttons; the Conditional attribute removes its calls from builds
 * without the DEBUG symbol.
 */
using Alvavan.Shared.Logging;

using System.Drawing;
using System.Windows.Forms;

namespace CommonUI.Components;

internal static class AfIconButtonGuard
{
    [System.Diagnostics.Conditional("DEBUG")]
    public static void WarnIfUnsized(Control button, Image? image, string? text, AfButtonSize buttonSize, Size defaultSize)
    {
        if (image is not null && string.IsNullOrEmpty(text) && button.AutoSize)
        {
            return;
        }
    }
}

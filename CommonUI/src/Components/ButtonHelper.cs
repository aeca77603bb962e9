/*
 * These factory methods build an auto-sizing AfButton with a name, a caption, a 7-pixel margin and
 * a fixed size preset. They can also wire up a click handler.
 */
using System.Windows.Forms;

namespace CommonUI.Components;

public static class ButtonHelper
{
    public static AfButton Create(string name, string text, EventHandler? onClick = null)
    {
        var button = new AfButton
        {
            Name = name,
            Values = { Text = text },
            AutoSize = true,
            ButtonSize = AfButtonSize.BUTTON_125X25,
            Margin = new Padding(7)
        };
        // A null handler leaves Click unsubscribed, and the caller can attach handlers later.
        if (onClick != null)
            button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Identical to Create except for the size preset: it uses BUTTON_200X25 instead of
    /// BUTTON_125X25.
    /// </summary>
    public static AfButton CreateWide(string name, string text, EventHandler? onClick = null)
    {
        var button = new AfButton
        {
            Name = name,
            Values = { Text = text },
            AutoSize = true,
            ButtonSize = AfButtonSize.BUTTON_200X25,
            Margin = new Padding(7)
        };
        if (onClick != null)
            button.Click += onClick;
        return button;
    }
}

namespace CommonUI.Components;

using System.Drawing;

/// <summary>
/// Extension methods for AfButtonSize enum to easily convert to Size.
/// </summary>
public static class AfButtonSizeExtensions
{
    /// <summary>
    /// Converts AfButtonSize enum to a Size object.
    /// </summary>
    /// <param name="size">The AfButtonSize enum value.</param>
    /// <returns>A Size object representing the dimensions, or Size.Empty for <see cref="AfButtonSize.NONE"/>.</returns>
    public static Size ToSize(this AfButtonSize size)
    {
        // Button sizes are named width-first. ICON sizes are square. Every unmatched value,
        // including NONE and undefined casts, maps to Size.Empty, which callers treat as "no
        // size".
        return size switch
        {
            AfButtonSize.BUTTON_50X25 => new Size(50, 25),
            AfButtonSize.BUTTON_75X25 => new Size(75, 25),
            AfButtonSize.BUTTON_100X25 => new Size(100, 25),
            AfButtonSize.BUTTON_125X25 => new Size(125, 25),
            AfButtonSize.BUTTON_150X25 => new Size(150, 25),
            AfButtonSize.BUTTON_200X25 => new Size(200, 25),
            AfButtonSize.ICON_25x25 => new Size(25, 25),
            AfButtonSize.ICON_30x30 => new Size(30, 30),
            _ => Size.Empty // AfButtonSize.NONE or any unknown value
        };
    }
}

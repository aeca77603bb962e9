namespace CommonUI.Components;

using System;
using System.Drawing;

/// <summary>
/// Sizing floor shared by <see cref="AfButton"/> and the CommonUI dialog buttons
/// (<see cref="AfButtonCancel"/>, <see cref="AfButtonOk"/>): a glyph-only button must
/// keep extra height beyond its glyph so the rim stays round.
/// </summary>
internal static class AfButtonContentFloor
{
    // Extra room a circular (glyph-only) button keeps on each axis so the rim stays
    // round rather than clipped flat against the glyph edge.
    private const int IconAllowance = 6;

    /// <summary>
    /// Applies the icon-content floor to a size KryptonDropButton computed (it ignores
    /// image dimensions in GetPreferredSize). Glyphs may be non-square (emoji often are
    /// wider than tall); a circular border follows the control's Height, so widen to at
    /// least image.Width + <see cref="IconAllowance"/> and keep the measured Height as
    /// the height floor. Buttons with text return the measured size unchanged.
    /// </summary>
    public static Size Apply(Size preferred, string rawText, Image image)
    {
        // Text made only of '&' markers, or null text, counts as no text. Without an image there
        // is nothing to floor, so the measured size is returned unchanged.
        if (!string.IsNullOrEmpty(rawText?.Replace("&", string.Empty)) || image is null)
        {
            return preferred;
        }

        // The width is replaced, not maxed, so it can end up narrower than measured. For example,
        // a 24x16 glyph with a measured 40x25 gives 30 wide and max(25, 22) = 25 tall.
        return new Size(image.Width + IconAllowance,
            Math.Max(preferred.Height, image.Height + IconAllowance));
    }
}

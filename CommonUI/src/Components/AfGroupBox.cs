using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Custom group box object to minimize subsequent effort.
/// </summary>
public class AfGroupBox : KryptonGroupBox
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AfGroupBox" /> class.
    /// Constructor.
    /// </summary>
    public AfGroupBox()
    {
        // Zero overlap draws the caption fully outside the content border.
        CaptionOverlap = 0;
    }
}

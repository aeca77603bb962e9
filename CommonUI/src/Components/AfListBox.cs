using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Custom list box object to minimize subsequent effort.
/// </summary>
public class AfListBox : KryptonListBox
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AfListBox" /> class.
    /// Constructor.
    /// </summary>
    public AfListBox()
    {
    }
}

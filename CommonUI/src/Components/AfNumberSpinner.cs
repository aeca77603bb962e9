using System.Windows.Forms;

namespace CommonUI.Components;

/// <summary>
/// Custom text box object to minimize subsequent effort.
/// </summary>
public class AfNumberSpinner : NumericUpDown
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AfNumberSpinner" /> class.
    /// Constructor.
    /// </summary>
    public AfNumberSpinner()
    {
    }
}

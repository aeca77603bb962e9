using System.ComponentModel;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Custom panel object to minimize subsequent effort.
/// </summary>
public class AfKryptonPanel : KryptonPanel
{
    /// <summary>
    /// Holds any designer components so Dispose can release them with the panel.
    /// </summary>
    private IContainer components = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="AfKryptonPanel" /> class.
    /// Constructor.
    /// </summary>
    public AfKryptonPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // components is normally set by InitializeComponent; the null check only matters if
        // construction failed.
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

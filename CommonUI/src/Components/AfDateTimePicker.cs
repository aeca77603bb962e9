using System.ComponentModel;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Custom date time picker object to minimize subsequent effort.
/// </summary>
public class AfDateTimePicker : KryptonDateTimePicker
{
    /// <summary>
    /// Holds any designer components so Dispose can release them with the picker.
    /// </summary>
    private IContainer components = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="AfDateTimePicker" /> class.
    /// Constructor.
    /// </summary>
    public AfDateTimePicker()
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

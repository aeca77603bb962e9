using System.ComponentModel;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Custom label object to minimize subsequent effort.
/// </summary>
public class AfLabel : KryptonLabel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AfLabel" /> class.
    /// Constructor.
    /// </summary>
    public AfLabel()
    {
        // Labels never take focus when tabbing through a form.
        TabStop = false;
    }

    /// <summary>
    /// Sets properties for labels.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new int TabIndex
    {
        get => base.TabIndex;
        // Negative values are stored as 0, which the base property would otherwise reject.
        set => base.TabIndex = value < 0 ? 0 : value;
    }
}

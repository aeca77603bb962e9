/*
 * Flow layout panel with a transparent background by default.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CommonUI.Components;

public class AfFlowLayoutPanel : FlowLayoutPanel
{
    public AfFlowLayoutPanel()
    {
        BackColor = Color.Transparent;
    }
}

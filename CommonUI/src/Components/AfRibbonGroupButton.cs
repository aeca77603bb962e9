/*
 * A Krypton ribbon group button that turns its tooltips on when it is constructed.
 */
using System.Windows.Forms;
using Krypton.Ribbon;

namespace CommonUI.Components
{
    public class AfRibbonGroupButton : KryptonRibbonGroupButton
    {
        public AfRibbonGroupButton()
        {
            ToolTipValues.EnableToolTips = true;
        }
    }
}

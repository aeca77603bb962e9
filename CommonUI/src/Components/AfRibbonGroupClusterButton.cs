/*
 * A Krypton ribbon cluster button that turns its tooltips on when it is constructed.
 */
using Krypton.Ribbon;

namespace CommonUI.Components
{
    public class AfRibbonGroupClusterButton : KryptonRibbonGroupClusterButton
    {
        public AfRibbonGroupClusterButton()
        {
            ToolTipValues.EnableToolTips = true;
        }
    }
}

// Stand-in for the Krypton.Ribbon library (the ribbon bar of Krypton), which no package registry
// serves. Only the members that CommonUI's AfRibbon* wrappers call; nothing here draws a ribbon.
using System.ComponentModel;
using Krypton.Toolkit;

namespace Krypton.Ribbon
{
    public class KryptonRibbonGroup : Component { }

    public class KryptonRibbonGroupTriple : Component { }

    public class KryptonRibbonGroupButton : Component
    {
        public ToolTipValues ToolTipValues { get; } = new();
    }

    public class KryptonRibbonGroupClusterButton : Component
    {
        public ToolTipValues ToolTipValues { get; } = new();
    }
}

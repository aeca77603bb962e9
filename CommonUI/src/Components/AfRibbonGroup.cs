/*
 * Derives from the Krypton ribbon group without adding or changing any behaviour.
 */
using System.Windows.Forms;
using Krypton.Ribbon;

namespace CommonUI.Components
{
    public class AfRibbonGroup : KryptonRibbonGroup
    {
    }
}

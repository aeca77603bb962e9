/*
 * Derives from the Krypton ribbon group triple without adding or changing any behaviour.
 */
using Krypton.Ribbon;

namespace CommonUI.Components
{
    public class AfRibbonGroupTriple : KryptonRibbonGroupTriple
    {
    }
}

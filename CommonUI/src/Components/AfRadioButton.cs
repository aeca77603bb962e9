/*
 * Derives from the Krypton radio button without adding or changing any behaviour.
 */
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components
{
    public class AfRadioButton : KryptonRadioButton
    {
    }
}

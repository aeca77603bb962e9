/*
 * Fixes the Krypton combo box to drop-down-list style, so only listed entries can be chosen.
 */
using Krypton.Toolkit;

namespace CommonUI.Components
{
    public class AfComboBox : KryptonComboBox
    {
        public AfComboBox()
        : base()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }
    }
}

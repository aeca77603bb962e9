/*
 * Krypton check box subclass that adds nothing to the base control.
 */
using Krypton.Toolkit;

namespace CommonUI.Components;

public class AfCheckBox : KryptonCheckBox
{
    public AfCheckBox()
    {
    }
}

using Krypton.Navigator;

namespace CommonUI.Components;

/// <summary>
/// Custom navigator object to minimize subsequent effort.
/// </summary>
public class AfNavigator : KryptonNavigator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AfNavigator" /> class.
    /// Constructor.
    /// </summary>
    public AfNavigator()
    {
        // Page order is fixed and users cannot close pages or open the page context menu.
        AllowPageReorder = false;
        Button.CloseButtonDisplay = ButtonDisplay.Hide;
        Button.ContextButtonDisplay = ButtonDisplay.Hide;
    }
}

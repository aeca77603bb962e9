// Stand-in for the Krypton.Navigator library (Krypton's tabbed page control), which no package
// registry serves. A plain TabControl with the members that CommonUI's AfNavigator sets; a
// TabControl has no close or context buttons and no page dragging, so the settings are kept only.
namespace Krypton.Navigator
{
    public enum ButtonDisplay { Logic, Hide }

    public class NavigatorButton
    {
        public ButtonDisplay CloseButtonDisplay { get; set; }
        public ButtonDisplay ContextButtonDisplay { get; set; }
    }

    public class KryptonNavigator : TabControl
    {
        public bool AllowPageReorder { get; set; }
        public NavigatorButton Button { get; } = new();
    }
}

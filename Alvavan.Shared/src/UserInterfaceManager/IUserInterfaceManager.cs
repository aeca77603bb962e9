namespace Alvavan.Shared.UserInterfaceManager;

/// <summary>The host program's window manager, handed in by the program.</summary>
public interface IUserInterfaceManager
{
    /// <summary>Shows a view in a tab group; false when it could not be shown.</summary>
    bool AddView(IView view, string tabGroup, bool select);

    /// <summary>Puts a view in the place of another; false when the old one is not shown.</summary>
    bool ReplaceView(IView oldView, IView newView, bool select);

    /// <summary>A name based on <paramref name="desc"/> that no shown view has yet.</summary>
    string GenerateUniqueName(string desc, bool addTimestamp);
}

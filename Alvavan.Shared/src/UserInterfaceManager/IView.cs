namespace Alvavan.Shared.UserInterfaceManager;

/// <summary>A view that the host program shows.</summary>
public interface IView
{
}

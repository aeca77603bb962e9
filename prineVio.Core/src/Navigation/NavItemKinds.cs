/*
 * Holds lowercase string tags for navigation item kinds, compiled into callers as consts.
 */
namespace prineVio.Core.Navigation;

public static class NavItemKinds
{
    public const string Page = "page";
    public const string Workspace = "workspace";
    public const string External = "external";
}

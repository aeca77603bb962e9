/*
 * Holds lowercase keys for five navigation modules. As consts, their values are copied into each
 * compiled caller.
 */
namespace prineVio.Core.Navigation;

public static class NavModules
{
    public const string Estate = "estate";
    public const string Operations = "operations";
    public const string Manage = "manage";
    public const string Govern = "govern";
    public const string Business = "business";
}

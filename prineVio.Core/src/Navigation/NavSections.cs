/*
 * Holds three lowercase section keys. As consts, a changed value needs its dependents rebuilt.
 */
namespace prineVio.Core.Navigation;

public static class NavSections
{
    public const string Main = "main";
    public const string Account = "account";
    public const string Admin = "admin";
}

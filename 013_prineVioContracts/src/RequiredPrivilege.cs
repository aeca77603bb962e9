namespace prineVio.Contracts;

/// <summary>A privilege a check or script needs on the server it runs against.</summary>
public class RequiredPrivilege
{
}

/*
 * Declares a single-method contract that hands callers a session token string.
 */
namespace prineVio.Data.Auth
{
    public interface ISessionTokenProvider
    {
        string GetSessionToken();
    }
}

namespace prineVio.Data.Auth
{
    /// <summary>
    /// The session-token provider when the host registers none: there is no signed-in session, so
    /// no session cookie is forwarded.
    /// </summary>
    public sealed class NoOpSessionTokenProvider : ISessionTokenProvider
    {
        public string GetSessionToken() => "";
    }
}

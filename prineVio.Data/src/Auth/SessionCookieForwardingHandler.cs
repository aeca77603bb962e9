/*
 * Attaches the provider's session token to each outgoing request as a prinevio_session cookie,
 * then hands the request down the handler chain; a null or empty token leaves the request
 * unchanged.
 */
namespace prineVio.Data.Auth
{
    /// <summary>Forwards the signed-in operator's session token to the API as its session cookie.</summary>
    public sealed class SessionCookieForwardingHandler : DelegatingHandler
    {
        public const string CookieName = "prinevio_session";
        private readonly ISessionTokenProvider _tokens;

        public SessionCookieForwardingHandler(ISessionTokenProvider tokens) => _tokens = tokens;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is read on every send, so a changed token takes effect on the next
            // request.
            var token = _tokens.GetSessionToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Add("Cookie", $"{CookieName}={token}");
            return base.SendAsync(request, cancellationToken);
        }
    }
}

using Alvavan.Shared.Logging;

namespace prineVio.Data.Api;

/// <summary>Reports an API answer of 429 (too many requests), with how long the API asks to wait.</summary>
public sealed class RateLimitNotificationHandler : DelegatingHandler
{
    private readonly IAfLogger<RateLimitNotificationHandler> _logger;

    public RateLimitNotificationHandler(IAfLogger<RateLimitNotificationHandler> logger) => _logger = logger;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if ((int)response.StatusCode == 429)
        {
            // Retry-After is a delay or a date; a date gives the time left, which is negative once
            // the date has passed. With no header, 0 is logged.
            var wait = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow);
            // Rounded up, so 1.2s logs as 2. The response is passed on unchanged and never retried
            // here.
            _logger.LogWarning("The API is rate limiting {Path}; retry after {Seconds}s",
                request.RequestUri?.AbsolutePath ?? "", wait is { } w ? (int)Math.Ceiling(w.TotalSeconds) : 0);
        }
        return response;
    }
}

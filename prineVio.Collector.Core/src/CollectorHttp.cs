using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace prineVio.Collector.Core;

/// <summary>
/// Localhost-aware factory for the collector's outbound HTTP client.
///
/// Why this exists: dev-mode stacks ship an ASP.NET Core HTTPS development
/// certificate. That cert is trusted (per-user) by dotnet CLI and any process
/// that runs as the developer, but NOT by service accounts
/// (the Windows service LocalSystem account, which has a separate trust store).
/// Without this factory, CollectorRegistrationClient throws
/// AuthenticationException on every register/heartbeat call and the service
/// silently emits zero metrics.
///
/// The bypass is scoped to localhost only. Production hosts (any non-loopback
/// hostname) keep strict cert validation.
/// </summary>
public static class CollectorHttp
{
    /// <summary>
    /// Set to 1 by the first loopback handler so the warning prints once per process, however many
    /// clients are built; Interlocked makes the check-and-set atomic across threads.
    /// </summary>
    private static int _localhostWarningEmitted;

    /// <summary>
    /// baseUrl must be an absolute URI; a trailing slash is trimmed so "/api/..." request paths
    /// resolve against the host, and the handler is disposed with the client.
    /// </summary>
    public static HttpClient Create(string baseUrl, TimeSpan timeout)
    {
        HttpClientHandler handler = CreateHandler(baseUrl);
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/')),
            Timeout = timeout,
        };
    }

    /// <summary>
    /// HttpClient with auto-decompression but no BaseAddress. Use when the URL is
    /// a full external address and not a path on the cloud.
    /// </summary>
    public static HttpClient CreateNoBaseUrl(TimeSpan timeout)
    {
        // No certificate callback here, so external URLs always get default validation even when
        // the cloud itself is on localhost.
        HttpClientHandler handler = new()
        {
            AutomaticDecompression = DecompressionMethods.GZip
                                       | DecompressionMethods.Deflate
                                       | DecompressionMethods.Brotli,
        };
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = timeout,
        };
    }

    /// <summary>
    /// Public so callers that build their own client still get the same loopback-only relaxation
    /// and decompression.
    /// </summary>
    public static HttpClientHandler CreateHandler(string baseUrl)
    {
        HttpClientHandler handler = new()
        {
            AutomaticDecompression = DecompressionMethods.GZip
                                       | DecompressionMethods.Deflate
                                       | DecompressionMethods.Brotli,
        };

        if (IsLocalhost(baseUrl))
        {
            // Accept name-mismatch and chain errors when the host is loopback,
            // as long as a certificate was presented.
            handler.ServerCertificateCustomValidationCallback = static (_, cert, _, errors) =>
                errors is SslPolicyErrors.None
                || (cert is not null && (errors & ~(SslPolicyErrors.RemoteCertificateNameMismatch
                                                    | SslPolicyErrors.RemoteCertificateChainErrors)) == 0);

            // Exchange returns the previous value, so only the call that flips 0 to 1 writes the
            // warning.
            if (Interlocked.Exchange(ref _localhostWarningEmitted, 1) == 0)
            {
                Console.WriteLine(
                    "[CollectorHttp] TLS certificate validation is disabled for localhost (dev mode - the ASP.NET Core dev cert is rarely trusted by the service's user account). Bypass does not apply to non-localhost hosts.");
            }
        }

        return handler;
    }

    /// <summary>
    /// Apply all four collector-auth headers once, as defaults on the same
    /// HttpClient. This makes every call the collector makes (registration,
    /// heartbeat, upload, full-scan) collector-authenticated without each callsite
    /// having to remember to set them manually.
    ///
    /// The Authorization header is skipped for an empty API key.
    /// </summary>
    public static void ApplyCollectorAuth(HttpClient http, string? apiKey, string? tenantGuid, string? agentInstanceId)
    {
        // Null or empty values leave any existing default header untouched rather than clearing
        // it.
        if (!string.IsNullOrEmpty(apiKey))
        {
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);
        }
        if (!string.IsNullOrEmpty(tenantGuid))
        {
            // TryAddWithoutValidation appends, so calling this twice on one client duplicates the
            // custom headers; call it once per client.
            http.DefaultRequestHeaders.TryAddWithoutValidation("TenantGuid", tenantGuid);
        }
        if (!string.IsNullOrEmpty(agentInstanceId))
        {
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Agent-Instance-Id", agentInstanceId);
        }
        // Accept is a collection, so repeated calls add duplicate application/json entries.
        http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private static bool IsLocalhost(string baseUrl)
    {
        // Empty, whitespace or relative URLs are treated as non-local, keeping strict validation.
        if (string.IsNullOrWhiteSpace(baseUrl)) return false;

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri)) return false;

        string host = uri.Host;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host, out IPAddress? addr) && IPAddress.IsLoopback(addr);
    }
}

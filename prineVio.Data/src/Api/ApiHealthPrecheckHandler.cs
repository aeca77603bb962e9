namespace prineVio.Data.Api;

/// <summary>Fails a call at once while <see cref="ApiHealthGate"/> holds the API unreachable.</summary>
public sealed class ApiHealthPrecheckHandler : DelegatingHandler
{
    private readonly ApiHealthGate _gate;

    public ApiHealthPrecheckHandler(ApiHealthGate gate) => _gate = gate;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Fails without a network call. It throws HttpRequestException, so callers that already
        // catch transport failures handle it as one.
        if (!await _gate.IsReachableAsync(cancellationToken))
            throw new HttpRequestException($"The prineVio API is not reachable ({request.RequestUri?.GetLeftPart(UriPartial.Authority)}).");
        try
        {
            return await base.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Only transport failures close the gate; timeouts and cancellations do not. The
            // exception is rethrown unchanged.
            _gate.ReportUnreachable();
            throw;
        }
    }
}

namespace prineVio.Data.Api;

/// <summary>Typed client for the admin control-plane API.</summary>
public sealed class AdminApiClient
{
    private readonly HttpClient _http;

    public AdminApiClient(HttpClient http) => _http = http;
}

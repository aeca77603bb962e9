namespace prineVio.Data.Api;

/// <summary>Typed client for the API's account routes (no tenant scope headers).</summary>
public sealed class AccountApiClient
{
    private readonly HttpClient _http;

    public AccountApiClient(HttpClient http) => _http = http;
}

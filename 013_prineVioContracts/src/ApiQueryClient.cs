using System.Net.Http.Json;
using System.Text.Json;

namespace prineVio.Contracts;

/// <summary>
/// Typed client over the product's cloud REST API. Answers come in a <c>{"data": ...}</c> envelope
/// with camelCase names.
/// </summary>
public class ApiQueryClient
{
    private readonly HttpClient _http;

    public ApiQueryClient(HttpClient http) => _http = http;

    /// <summary>
    /// The rows of one reference list (<c>/api/reference/{list}</c>, e.g. "resource-types");
    /// throws when the API cannot be read.
    /// </summary>
    public async Task<List<JsonElement>> GetReferenceListAsync(string list, CancellationToken ct = default)
    {
        using var body = await _http.GetFromJsonAsync<JsonDocument>("/api/reference/" + list, ct)
            ?? throw new InvalidDataException($"The reference list '{list}' came back empty.");
        return body.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray().Select(row => row.Clone()).ToList()
            : throw new InvalidDataException($"The reference list '{list}' has no data array.");
    }
}

/*
 * Implements the files service by forwarding each call to ApiQueryClient with its arguments
 * unchanged; the client does all the transport work.
 */
using prineVio.Contracts;
using prineVio.Core.Interfaces;

namespace prineVio.Data.Api;

// Files transport over the API query client. Download returns the raw body stream.
public class FilesService : IFilesService
{
    private readonly ApiQueryClient _client;

    public FilesService(ApiQueryClient client) => _client = client;

    public Task<List<ApiFileDto>> ListByContextAsync(Guid contextGuid, CancellationToken ct = default)
        => _client.ListFilesAsync(contextGuid, ct);

    public Task<ApiFileDto?> GetAsync(Guid fileGuid, CancellationToken ct = default)
        => _client.GetFileAsync(fileGuid, ct);

    /// <summary>
    /// Optional file type, notes and parsing status pass straight through, including null.
    /// </summary>
    public Task<ApiFileDto> UploadAsync(Stream content, string filename, string contentType, Guid contextGuid,
        string? fileType = null, string? notes = null, string? parsingStatus = null, CancellationToken ct = default)
        => _client.UploadFileAsync(content, filename, contentType, contextGuid, fileType, notes, parsingStatus, ct);

    /// <summary>
    /// The result is nullable, so callers must handle a null stream.
    /// </summary>
    public Task<Stream?> DownloadAsync(Guid fileGuid, CancellationToken ct = default)
        => _client.DownloadFileAsync(fileGuid, ct);

    /// <summary>
    /// Telemetry uses a separate upload that returns an ingest result DTO rather than a file DTO;
    /// the car guid may be null.
    /// </summary>
    public Task<ApiTelemetryIngestResultDto> UploadTelemetryAsync(Stream content, string filename, string contentType,
        Guid? carGuid = null, CancellationToken ct = default)
        => _client.UploadTelemetryAsync(content, filename, contentType, carGuid, ct);
}

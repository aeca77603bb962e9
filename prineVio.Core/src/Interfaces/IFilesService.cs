using prineVio.Contracts;

namespace prineVio.Core.Interfaces;

/// <summary>
/// File storage keyed by a context GUID; the download and upload calls return null on failure.
/// </summary>
public interface IFilesService
{
    /// <summary>Lists files bound to a context GUID (target resource or act). Null on RPC failure.</summary>
    Task<List<ApiFileDto>?> ListByContextAsync(Guid contextGuid, CancellationToken ct = default);

    /// <summary>
    /// Null when the file cannot be read.
    /// </summary>
    Task<ApiFileDto?> GetAsync(Guid fileGuid, CancellationToken ct = default);

    /// <summary>Stages the bytes server-side and submits the UploadFiles act. Null on RPC failure or rejection.</summary>
    Task<ApiFileDto?> UploadAsync(
        Stream content,
        string filename,
        string contentType,
        Guid contextGuid,
        string? fileType = null,
        string? notes = null,
        string? parsingStatus = null,
        CancellationToken ct = default);

    /// <summary>Returns a readable stream of the file's bytes (decompressed when the server compressed at rest). Null on RPC failure / missing content.</summary>
    Task<Stream?> DownloadAsync(Guid fileGuid, CancellationToken ct = default);

    /// <summary>
    /// Uploads a telemetry CSV for server-side ingestion. The server parses
    /// it into metrics at the resolved car's snapshot timestamp; returns counts + the context
    /// guid (workspace deep link). carGuid may be a car GUID, an ECU (car child) GUID, or
    /// null to resolve from the filename/folder. 404/empty on an unrecognised hierarchy.
    /// </summary>
    Task<ApiTelemetryIngestResultDto?> UploadTelemetryAsync(
        Stream content,
        string filename,
        string contentType,
        Guid? carGuid = null,
        CancellationToken ct = default);
}

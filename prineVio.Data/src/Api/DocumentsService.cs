/*
 * Forwards document listing, version upload, version history and comment calls straight to the
 * shared ApiQueryClient, adding no state, caching or error handling, so any exception the client
 * throws reaches the caller unchanged.
 */
using prineVio.Contracts;
using prineVio.Core.Interfaces;

namespace prineVio.Data.Api;

/// <summary>IDocumentsService over the shared ApiQueryClient (integration I2). Registered in
/// MauiProgram only; exceptions propagate (list/upload) — HttpRequestException status-code
/// matching is the established pattern (PropertyPanel, UploadCharacterizationDataset).</summary>
public class DocumentsService : IDocumentsService
{
    private readonly ApiQueryClient _client;

    public DocumentsService(ApiQueryClient client) => _client = client;

    /// <summary>
    /// Paging defaults to the first 50 documents from offset 0; search, offset and limit are passed
    /// through without range checks here.
    /// </summary>
    public Task<ApiDocumentListResponse> GetDocumentsAsync(string? search = null, int offset = 0,
        int limit = 50, CancellationToken ct = default)
        => _client.GetDocumentsAsync(search, offset, limit, ct);

    /// <summary>
    /// The content stream goes to the client as given; this method neither rewinds nor disposes it,
    /// so it stays the caller's to manage.
    /// </summary>
    public Task<ApiDocumentVersionDto> UploadVersionAsync(Guid guid, Stream content, string filename,
        string contentType, string? fileType = null, string? notes = null,
        CancellationToken ct = default)
        => _client.UploadDocumentVersionAsync(guid, content, filename, contentType, fileType,
            notes, ct);

    public Task<List<ApiDocumentVersionDto>> GetVersionsAsync(Guid guid,
        CancellationToken ct = default)
        => _client.GetDocumentVersionsAsync(guid, ct);

    public Task<List<ApiDocumentCommentDto>> GetCommentsAsync(Guid guid,
        CancellationToken ct = default)
        => _client.GetDocumentCommentsAsync(guid, ct);

    public Task<ApiDocumentCommentDto> AddCommentAsync(Guid guid, string text,
        CancellationToken ct = default)
        => _client.AddDocumentCommentAsync(guid, text, ct);
}

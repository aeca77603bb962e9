/*
 * Pages documents by an optional search term, uploads a new version from a stream, and lists
 * versions and comments or adds a comment. Every per-document call is keyed by the document GUID.
 */
using prineVio.Contracts;

namespace prineVio.Core.Interfaces;

public interface IDocumentsService
{
    /// <summary>
    /// offset and limit page the list, starting at 0 with 50 rows by default.
    /// </summary>
    Task<ApiDocumentListResponse?> GetDocumentsAsync(
        string? search = null,
        int offset = 0,
        int limit = 50,
        CancellationToken ct = default);

    /// <summary>
    /// filename and contentType are required. fileType and notes may be left null.
    /// </summary>
    Task<ApiDocumentVersionDto?> UploadVersionAsync(
        Guid guid,
        Stream content,
        string filename,
        string contentType,
        string? fileType = null,
        string? notes = null,
        CancellationToken ct = default);

    Task<List<ApiDocumentVersionDto>?> GetVersionsAsync(Guid guid, CancellationToken ct = default);

    Task<List<ApiDocumentCommentDto>?> GetCommentsAsync(Guid guid, CancellationToken ct = default);

    Task<ApiDocumentCommentDto?> AddCommentAsync(Guid guid, string text, CancellationToken ct = default);
}

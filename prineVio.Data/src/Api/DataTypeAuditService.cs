using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Interfaces;

namespace prineVio.Data.Api;

/// <summary>Read-only projection of the estate-wide data-type audit outliers.
/// Injected via MauiProgram; the IDataTypeAuditService seam is the client-WASM twin.</summary>
public class DataTypeAuditService : IDataTypeAuditService
{
    /// <summary>
    /// The shared query client does the HTTP work, so every call here reuses its connection
    /// handling instead of opening its own.
    /// </summary>
    private readonly ApiQueryClient _client;
    private readonly IAfLogger<DataTypeAuditService> _logger;

    public DataTypeAuditService(ApiQueryClient client, IAfLogger<DataTypeAuditService> logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Passes the client's list through unchanged; nothing is filtered, sorted or cached at this
    /// layer.
    /// </summary>
    public async Task<List<DataTypeAuditCandidateDto>> GetCandidatesAsync(CancellationToken ct = default)
        => await _client.GetDataTypeAuditCandidatesAsync(ct);

    // POST fire-and-forget: the dispatcher job does the scan; no conflict/return shape beyond
    // 200/202. UI fires, then watches candidates/history clear | new-Failed appear. Surface a
    // non-dispatch to the caller (toast) rather than a hidden swallow.
    public async Task<bool> RunNowAsync(Guid resourceGuid, CancellationToken ct = default)
    {
        // A false result means the run was not queued; it is logged and returned so the caller can
        // show it rather than treat it as started.
        var dispatched = await _client.RunDataTypeAuditAsync(resourceGuid, ct);
        if (!dispatched)
            _logger.LogWarning("Deep data-type audit run-now for {Resource} was not enqueued.", resourceGuid);
        return dispatched;
    }

    // Estate-wide QUICK run: same POST shape, the light depth set (incl PK, so
    // the quick-only DataEstimate class surfaces) is server-baked.
    public async Task<bool> RunQuickAsync(CancellationToken ct = default)
    {
        // Takes no resource, so one call covers the whole estate; which checks run is decided by
        // the server.
        var dispatched = await _client.RunQuickDataTypeAuditAsync(ct);
        if (!dispatched)
            _logger.LogWarning("Quick data-type audit run-now was not dispatched.");
        return dispatched;
    }
}

using prineVio.Contracts;
using prineVio.Data.Models;

namespace prineVio.Data.Toolkit
{
    /// <summary>
    /// Toolkit script storage, plus execution history read in list, DTO, paged and count shapes.
    /// </summary>
    public interface IToolkitService
    {
        Task<List<WebToolkitScript>> GetToolkitScriptsAsync(CancellationToken ct = default);
        Task<WebToolkitScript> GetToolkitScriptAsync(Guid guid, CancellationToken ct = default);
        /// <summary>
        /// The bool result reports whether the save succeeded.
        /// </summary>
        Task<bool> SaveToolkitScriptAsync(WebToolkitScript script, CancellationToken ct = default);
        /// <summary>
        /// The bool result reports whether the delete succeeded.
        /// </summary>
        Task<bool> DeleteToolkitScriptAsync(Guid guid, CancellationToken ct = default);

        /// <summary>
        /// Execution history listing as <see cref="WebExecution"/> rows.
        /// </summary>
        Task<List<WebExecution>> GetExecutionHistoryAsync(Guid? resourceGuid = null, string executionType = null, CancellationToken ct = default);

        /// <summary>
        /// Execution listing as <see cref="ApiExecutionDto"/> rows.
        /// </summary>
        Task<List<ApiExecutionDto>> GetExecutionDtosAsync(
            Guid? resourceGuid = null,
            string executionType = null,
            CancellationToken ct = default);

        /// <summary>
        /// Paged execution listing, optionally scoped to the given resources and,
        /// with <paramref name="expandDescendants"/>, their descendants.
        /// </summary>
        Task<PagedList<ApiExecutionDto>> GetExecutionDtosPageAsync(
            IReadOnlyCollection<int> resourceScopeIds = null,
            bool expandDescendants = false,
            string executionType = null,
            CancellationToken ct = default);

        /// <summary>
        /// Execution counts per result state for the same scope as
        /// <see cref="GetExecutionDtosPageAsync"/>.
        /// </summary>
        Task<Dictionary<string, int>> GetExecutionStatusCountsAsync(
            IReadOnlyCollection<int> resourceScopeIds = null,
            bool expandDescendants = false,
            string executionType = null,
            CancellationToken ct = default);
    }
}

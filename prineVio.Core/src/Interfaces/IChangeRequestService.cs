/*
 * Either submits a new change request or implements one by its work-item GUID. Both calls report a
 * ChangeRequestResult.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

public interface IChangeRequestService
{
    Task<ChangeRequestResult> SubmitAsync(
        ChangeRequestSubmission submission,
        CancellationToken ct = default);

    Task<ChangeRequestResult> ImplementAsync(Guid workItemGuid, CancellationToken ct = default);
}

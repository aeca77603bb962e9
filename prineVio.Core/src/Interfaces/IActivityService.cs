/*
 * Declares one paged read of the activity stream, filtered by a set of sources and an optional UTC
 * window.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>Cross-entity activity stream.</summary>
public interface IActivityService
{
    Task<ActivityStreamPage> GetActivityAsync(
        IReadOnlyCollection<ActivitySource> sources,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int skip = 0,
        int take = 50,
        CancellationToken ct = default);
}

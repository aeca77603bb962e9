using System.Collections.Generic;

namespace prineVio.Core.Interfaces
{
    // Per-resource reclaimable space in bytes, keyed by resource id, together with
    // the check type ids whose readings count as space-reclaiming.
    public sealed record IndexReclaimableSpace(
        IReadOnlyDictionary<int, long> BytesByResource,
        IReadOnlySet<string> SpaceReclaimingCheckTypeIds)
    {
        /// <summary>
        /// Shared instance; its dictionary and set are never exposed as mutable, so callers see no
        /// resources and no space-reclaiming check types.
        /// </summary>
        public static IndexReclaimableSpace Empty { get; } =
            new(new Dictionary<int, long>(), new HashSet<string>());
    }
}

using Alvavan.Shared.Logging;
using prineVio.Contracts;

namespace prineVio.Data.Api;

/// <summary>
/// Cached user form types; this only reads.
/// </summary>
public sealed class UserFormsCache : CoalescingTtlCache<ApiUserFormTypeDto>
{
    /// <summary>
    /// Uses the base class's default TTL, with no custom TTL overload.
    /// </summary>
    public UserFormsCache(IAfLogger<UserFormsCache> logger) : base(DefaultTtl, "User forms", logger) { }
}

using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Generates deterministic GUIDs from strings for stable resource identification.
/// </summary>
public static class GuidUtility
{
    /// <summary>
    /// Arms per-tenant resource identity, once the sending credential is
    /// known.
    /// </summary>
    public static void SetTenantSalt(Guid salt)
    {
        // An empty salt maps to no prefix, so arming Guid.Empty leaves every resource ID as it was
        // before any salt; any other salt adds its "D" form and a '|' so the salt and the key stay
        // apart.
        var prefix = salt == Guid.Empty ? "" : salt.ToString("D") + "|";
        // One reference write to a volatile field, so other threads see either the old prefix or
        // the new one, never a partly built string.
        _tenantSaltPrefix = prefix;
    }

    /// <summary>Clears the armed salt — for test isolation.</summary>
    internal static void ResetTenantSalt()
    {
        // After a reset, FromTenantKey gives the same result as FromKey for every key.
        _tenantSaltPrefix = "";
    }

    /// <summary>
    /// Plain deterministic identity, shared verbatim against every other
    /// consumer generation so the cross-language vectors hold.
    /// </summary>
    public static Guid FromKey(string key)
        => DeterministicGuid.FromKey(key);

    /// <summary>
    /// Deterministic identity for a resource. Once a tenant salt is armed
    /// (<see cref="SetTenantSalt"/>) the key is prefixed with it, so two
    /// tenants monitoring the same physical host derive different resource
    /// IDs.
    /// </summary>
    public static Guid FromTenantKey(string key)
        => FromKey(_tenantSaltPrefix + key);

    /// <summary>
    /// Stays empty until a salt is armed, keeping every ID byte-identical to
    /// the pre-salt generation.
    /// </summary>
    private static volatile string _tenantSaltPrefix = "";
}

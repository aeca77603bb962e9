using prineVio.Contracts;

namespace prineVio.Checks;

/// <summary>
/// Builds the <c>ref.version.*</c> / <c>ref.support.*</c> sub-map from a
/// resource's lifecycle metadata.
/// </summary>
/// <remarks>
/// <para>
/// These values do not come from the agent's observation window. They are
/// catalogue metadata — the newest version of a resource type, when support ends
/// — so a check that evaluates version compliance cannot be written purely
/// against the working set the windowed scan path produces.
/// </para>
/// <para>
/// That is the reason this is a separate sub-map from <c>attr</c> and
/// <c>metric</c> rather than entries inside them: those two are identical to
/// their schema 1.0.0 shape and feed the run-scoped catalogue invariants frozen
/// there, so they neither gain entries nor move paths. This level is reached by a check's own source text only.
/// Schema 1.0.5 added the <c>resource</c> sub-map alongside it.
/// </para>
/// <para>
/// The caller has already applied resource-level over type-level precedence in SQL
/// (<c>dbo.ResourceDefault_golden_get</c>), so this class only maps one already
/// resolved row onto dotted paths. Keeping it free of database and Azure
/// dependencies lets it run in the scan service exactly as locally.
/// </para>
/// </remarks>
public static class ResourceLifecycleContext
{
    /// <summary>
    /// Builds the sub-map from an already resolved default row.
    /// </summary>
    /// <param name="resolved">
    /// The effective lifecycle row: resource rows win over resource-type rows and
    /// resource-type rows are already flattened through extensible chains. Null
    /// means the resource has no lifecycle metadata; the sub-map is still
    /// returned, with its nested maps empty, so the root always renders as
    /// <c>{ref: {version: {}, support: {}}}</c>.
    /// </param>
    /// <param name="today">
    /// The date days remaining is measured from, passed in rather than read from
    /// the clock so evaluation stays deterministic under test.
    /// </param>
    public static Dictionary<string, object> Build(ResourceDefaultDto? resolved, DateOnly today)
    {
        // The nested maps are created before the null check so the root always carries both keys,
        // even with no lifecycle row.
        Dictionary<string, object> version = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> support = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> root = new(StringComparer.OrdinalIgnoreCase)
        {
            ["version"] = version,
            ["support"] = support
        };

        if (resolved is null)
        {
            return root;
        }

        // name and display_name are written whenever a row exists; only the latest and support
        // entries below depend on the row's values.
        version["name"] = resolved.ResourceDefaultName;
        version["display_name"] = resolved.DisplayName;
        // An absent or empty latest version leaves the key out rather than publishing an empty
        // string. A check can then test for presence instead of comparing against "".
        if (!string.IsNullOrEmpty(resolved.LatestVersion))
        {
            version["latest"] = resolved.LatestVersion;
        }

        if (resolved.SupportEndDate is { } supportEndDate)
        {
            // A fixed yyyy-MM-dd string, so string comparison follows date order.
            support["end_date"] = supportEndDate.ToString("yyyy-MM-dd");
            // Published as a double, like every other numeric leaf in the working set. Example:
            // end day number 740000 and today 739970 gives 30.0. The end date itself gives 0, and
            // later days go negative.
            support["days_remaining"] = (double)supportEndDate.DayNumber - today.DayNumber;
        }

        if (resolved.ExtendedSupportEndDate is { } extendedSupportEndDate)
        {
            support["extended_end_date"] = extendedSupportEndDate.ToString("yyyy-MM-dd");
            // Same rule as days_remaining, measured against the extended end date.
            support["extended_days_remaining"] = (double)extendedSupportEndDate.DayNumber - today.DayNumber;
        }

        return root;
    }

    /// <summary>
    /// Builds the sub-map from the catalogue's unresolved default rows by
    /// resolving them against the instance's own attribute values.
    /// </summary>
    /// <remarks>
    /// This exists because the caller cannot pick the resolved default in SQL: an
    /// extensible resource's attribute decides which form of a type applies, and
    /// the working set is built per instance, after the catalogue has already been
    /// loaded. <c>dbo.ResourceDefault_golden_get</c> still owns resource-level over
    /// type-level precedence and chain flattening; this overload only supplies the
    /// sibling lookup the database cannot do without knowing the attribute value.
    /// </remarks>
    public static Dictionary<string, object> Build(
        IReadOnlyList<ResourceDefaultDto>? defaults,
        IReadOnlyDictionary<string, string> attributeValues,
        DateOnly today)
    {
        // Only the attribute map is required. defaults may be null and is passed to the resolver
        // as is.
        ArgumentNullException.ThrowIfNull(attributeValues);
        return Build(ResourceDefaultResolver.Resolve(defaults, attributeValues), today);
    }

    /// <summary>
    /// Root-relative paths this sub-map publishes. Exposed so the
    /// reference-sync reconciler can compare them against the per-type
    /// snapshotted expected-keys arrays and report misalignment instead of
    /// silently leaving a check that reads a missing path.
    /// </summary>
    public static readonly IReadOnlyList<string> PublishedPaths =
    [
        "ref.version.name",
        "ref.version.display_name",
        "ref.version.latest",
        "ref.support.end_date",
        "ref.support.days_remaining",
        "ref.support.extended_end_date",
        "ref.support.extended_days_remaining"
    ];
}

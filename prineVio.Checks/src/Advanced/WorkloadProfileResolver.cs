namespace prineVio.Checks.Advanced;

/// <summary>
/// Resolves a database's declared workload profile from the model.
///
/// <para>
/// The value is an attribute on the <c>db.mssql.database</c> resource rather than a metric
/// or a column on any one check's settings, so that every check reading the same operator
/// intent agrees on it. If each carried its own copy, an operator could declare a database
/// OLTP in one place and OLAP in another and nothing would say they disagreed.
/// </para>
///
/// <para>
/// It resolves by walking <em>up</em> the parent chain, from the given resource to its
/// ancestors, so child resources reach the property through their database and a value
/// declared on the server applies to its databases.
/// </para>
///
/// <para>
/// An unrecognised value resolves to the default, <see cref="WorkloadProfile.Oltp"/>, and
/// does so silently on this path. Rejecting a config is the loader's decision, not a
/// resolver's.
/// </para>
/// </summary>
public static class WorkloadProfileResolver
{
    /// <summary>
    /// The attribute the axis is recorded under. Stored as unparsed text rather than a typed
    /// reference-data table.
    /// </summary>
    public const string AttributeName = "db.mssql.workload_profile";

    /// <summary>
    /// The profile declared on or above <paramref name="node"/>, or
    /// <see cref="WorkloadProfile.Oltp"/> when none is declared.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The nearest declaration wins, and an unrecognised one resolves to OLTP rather than
    /// falling through to an ancestor's.
    /// </para>
    ///
    /// <para>
    /// The chain walk is what lets the value be declared once for a server rather than on every database.
    /// One declared on a different database of the same server is not consulted, because each
    /// database is its own workload: a setting that flowed sideways across that boundary would
    /// change a database's findings because of another database's workload.
    /// </para>
    /// </remarks>
    public static WorkloadProfile Resolve(IResourceNode node)
    {
        // The walk begins on the node itself, so a value declared on the database takes precedence
        // over one declared on its server.
        ArgumentNullException.ThrowIfNull(node);

        for (IResourceNode? current = node; current is not null; current = current.Parent)
        {
            string? raw = current.GetAttribute(AttributeName);

            // A blank or whitespace-only value counts as undeclared and lets the walk continue to
            // the parent. Any other value ends the walk, even one Parse does not recognise.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return Parse(raw);
            }
        }

        return WorkloadProfile.Oltp;
    }

    /// <summary>
    /// Parses a stored value, defaulting to <see cref="WorkloadProfile.Oltp"/> on anything it
    /// does not recognise. Use <see cref="IsRecognised"/> where the difference between a
    /// recognised value and a defaulted unrecognised one is what is wanted.
    /// </summary>
    public static WorkloadProfile Parse(string? raw)
    {
        // Trimming and lowercasing make " OLAP " and "Olap" match. Null and unknown text both fall
        // to Oltp, including "oltp" itself.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "olap" => WorkloadProfile.Olap,
            "mixed" => WorkloadProfile.Mixed,
            _ => WorkloadProfile.Oltp,
        };
    }

    /// <summary>Whether <paramref name="raw"/> is one of the recognised stored values.</summary>
    public static bool IsRecognised(string? raw) =>
        raw is not null && StoredValues.Contains(raw.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The recognised stored values, for a caller that needs to say what an unrecognised
    /// value should have been.
    /// </summary>
    public static IReadOnlyList<string> StoredValues { get; } = ["oltp", "mixed", "olap"];

    /// <summary>The stored value for a profile.</summary>
    public static string ToStoredValue(WorkloadProfile profile) => profile.ToString().ToLowerInvariant();

    /// <summary>
    /// Scales an OLTP-tuned threshold for the profile.
    /// </summary>
    public static double ScaleThreshold(double oltpBaseline, WorkloadProfile profile) =>
        oltpBaseline * Multiplier(profile);

    /// <summary>
    /// The multiplier applied to a per-unit OLTP threshold.
    /// </summary>
    public static double Multiplier(WorkloadProfile profile) => profile switch
    {
        WorkloadProfile.Mixed => 3,
        WorkloadProfile.Olap => 6,
        _ => 1
    };
}

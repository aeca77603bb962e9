namespace prineVio.Core.Models;

/// <summary>
/// The membership rule a finding's subject is checked against: only
/// instance-type resources — OTel type names one component below the
/// <c>db.</c> namespace, such as <c>db.postgresql</c>, <c>db.ms_sql_server</c>
/// or <c>db.mysql</c> — can be the subject of a finding.
/// </summary>
public static class FindingScope
{
    /// <summary>
    /// The OTel namespace every monitored instance type shares.
    /// </summary>
    private const string DatabaseNamespacePrefix = "db.";

    /// <summary>
    /// Whether <paramref name="oTelTypeName"/> names something instance-scoped.
    ///
    /// <para>True only if <paramref name="oTelTypeName"/> is exactly one
    /// component below the <c>db.</c> namespace (compared case-insensitively),
    /// such as <c>db.postgresql</c> — never <c>db</c> on its own (a namespace,
    /// not a resource type) and never <c>db.postgresql.database</c> (a child
    /// type, not an instance itself).</para>
    /// </summary>
    public static bool IsMonitoredInstanceType(string? oTelTypeName)
    {
        // Null and empty are rejected before the prefix test so the span slice below always has
        // something to start from.
        if (string.IsNullOrEmpty(oTelTypeName))
            return false;

        if (!oTelTypeName.StartsWith(DatabaseNamespacePrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // The prefix length is fixed, so "db.postgresql" leaves "postgresql"; a bare "db." leaves
        // an empty span and is rejected.
        ReadOnlySpan<char> remainder = oTelTypeName.AsSpan(DatabaseNamespacePrefix.Length);
        // Any further dot marks a child type, so "db.postgresql.database" is excluded.
        return remainder.Length > 0 && remainder.IndexOf('.') < 0;
    }
}

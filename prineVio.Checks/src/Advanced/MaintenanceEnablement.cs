namespace prineVio.Checks.Advanced;

/// <summary>
/// Resolves which maintenance check groups apply to a node using upward
/// inheritance: a node's own attribute wins, otherwise the nearest
/// ancestor's value is used.
/// </summary>
/// <remarks>
/// The attribute key is <c>db.mssql.maintenance.&lt;group&gt;.enabled</c>.
/// </remarks>
public static class MaintenanceEnablement
{
    /// <summary>
    /// For group "index" the key is db.mssql.maintenance.index.enabled.
    /// </summary>
    public static string GroupEnabledAttribute(string group) => $"db.mssql.maintenance.{group}.enabled";

    /// <summary>False when no node in the chain defines the attribute (absence ⇒ disabled).</summary>
    public static bool IsEnabled(IResourceNode node, string group)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (string.IsNullOrWhiteSpace(group))
            return false;

        var attributeType = GroupEnabledAttribute(group);

        IResourceNode? current = node;
        while (current is not null)
        {
            var raw = current.GetAttribute(attributeType);
            // A blank value on a node does not stop the walk; only a non-blank value decides, so
            // an unparseable value such as "yes" disables the group instead of deferring to the
            // parent.
            if (!string.IsNullOrWhiteSpace(raw))
                return ParseBool(raw);

            current = current.Parent;
        }

        return false;
    }

    private static bool ParseBool(string raw)
    {
        if (bool.TryParse(raw, out var parsed))
            return parsed;

        // Trim is needed here because the value was only checked for whitespace, not trimmed; " 1
        // " counts as enabled.
        return raw.Trim() switch
        {
            "1" => true,
            "0" => false,
            _ => false
        };
    }
}

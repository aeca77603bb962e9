using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Outcome of resolving the backup-verification policy for one database.
/// </summary>
/// <remarks>
/// <para>
/// <b>Default is to verify.</b> A backup that is not read back at the one time
/// it is cheap to find out is unverified, and an unverified backup is not a
/// backup. Switching verification off is a deliberate choice for a database
/// whose media-set is read elsewhere and whose <c>BACKUP</c> has already taken
/// long enough that a further read-through doubles the window; it is not the
/// sensible thing to ask everyone to do.
/// </para>
/// </remarks>
public sealed record BackupVerifyDecision(bool Verify, string Reason);

/// <summary>
/// Resolves whether a database's backup is followed by a
/// <c>RESTORE VERIFYONLY … WITH CHECKSUM</c>.
/// </summary>
/// <remarks>
/// The attribute is looked up on the node and then on each of its ancestors;
/// the nearest value wins.
/// </remarks>
public static class BackupVerifyPolicy
{
    /// <summary>The attribute that switches backup verification on or off.</summary>
    public const string VerifyAttribute = "db.mssql.maintenance.backup.verify";

    /// <summary>The statement the switch decides the presence of, shown to an operator who wants to know what this buys.</summary>
    public const string VerifyStatement
        = "\nRESTORE VERIFYONLY FROM DISK = @file WITH CHECKSUM;";

    /// <summary>
    /// Walks from the node up through its ancestors and stops at the first one that carries a
    /// non-blank value, so a setting on a database overrides one on its server.
    /// </summary>
    public static BackupVerifyDecision Resolve(IResourceNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        for (var n = node; n is not null; n = n.Parent)
        {
            var raw = n.GetAttribute(VerifyAttribute);
            // A blank or whitespace-only value counts as unset and defers to the parent rather
            // than switching verification off.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var verify = ParseBool(raw);
            return new BackupVerifyDecision(
                verify,
                verify
                    ? "The backup is checked for readability straight after it is taken."
                    : "Backup verification is switched off for this database, so a " +
                      "backup is not checked after it is taken.");
        }

        // No node in the chain set the attribute, so verification stays on.
        return new BackupVerifyDecision(
            true,
            "The backup is checked for readability straight after it is taken, " +
            "which is the default.");
    }

    /// <summary>
    /// Anything that is neither a boolean nor "1"/"0" resolves to true, so a mistyped value keeps
    /// verification on instead of silently dropping it. For example, "False" gives false, "0" gives
    /// false and "off" gives true.
    /// </summary>
    private static bool ParseBool(string raw) =>
        bool.TryParse(raw.Trim(), out var b) ? b :
        raw.Trim() switch { "1" => true, "0" => false, _ => true };
}

/*
 * Finds and checks where backups are written. Resolve climbs from a node through its parents to
 * the first one with a non-blank destination, then passes that value, with the type text from the
 * same node, to Classify. Classify tests in a fixed order: blank value, unsafe sequences, unknown
 * type, then URL shape. It returns a BackupDestinationResolution whose Value is set only on
 * success, and every outcome carries a Reason sentence.
 */
namespace prineVio.Checks.Advanced;

public static class BackupDestinationResolver
{
    public const string DestinationAttribute = "db.mssql.maintenance.backup.destination";
    public const string DestinationTypeAttribute = "db.mssql.maintenance.backup.destination_type";
    public const string DiskType = "Disk";
    public const string UrlType = "Url";

    /// <summary>
    /// Characters that cannot be inlined inside a T-SQL string literal without
    /// either breaking the query or corrupting it.
    /// </summary>
    public static readonly string[] UnsafeInLocation = ["'", ";", "\"", "`", "--", "/*"];

    /// <summary>
    /// Returns the first entry of UnsafeInLocation, in array order, that occurs in the value, or
    /// null when the value is null or nothing matches. For "a--b'c" it returns "'", because "'"
    /// comes before "--" in the array.
    /// </summary>
    public static string? FirstUnsafeSequence(string? value) =>
        value != null ? UnsafeInLocation.FirstOrDefault(bad => value.Contains(bad, StringComparison.Ordinal)) : null;

    /// <summary>
    /// Walks up from <paramref name="node"/> to the nearest node - lower-level shadows
    /// higher-level - that has a destination set, then classifies it. The node itself counts,
    /// so a destination set on the database itself wins over the instance.
    /// </summary>
    public static BackupDestinationResolution Resolve(IResourceNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // The first node with a non-blank value stops the walk, so a nearer setting hides every
        // ancestor's setting even when its own type is missing or wrong.
        for (var current = node; current != null; current = current.Parent)
        {
            var value = current.GetAttribute(DestinationAttribute);
            if (string.IsNullOrWhiteSpace(value))
                continue;

            // The type is read from the same node as the value, never taken from a parent. It is
            // trimmed here because ParseKind compares without trimming.
            var typeText = current.GetAttribute(DestinationTypeAttribute)?.Trim();
            return Classify(value.Trim(), typeText);
        }

        return new BackupDestinationResolution(
            BackupDestinationProblem.NotSet,
            null,
            null,
            "No backup destination is set, so no backup has been taken. Set where backups should be written to switch them on.");
    }

    public static BackupDestinationResolution Classify(string? value, string? type)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new BackupDestinationResolution(
                BackupDestinationProblem.NotSet,
                null,
                null,
                "No backup destination is set, so no backup has been taken. Set where backups should be written to switch them on.");
        }

        // Classify is public and handed any string, so it trims on its own rather than
        // relying on every caller having done so.
        value = value.Trim();

        // Unsafe text is rejected before the type is examined, so a value containing ";" reports
        // Unsafe even when the type is also unset.
        foreach (var bad in UnsafeInLocation)
        {
            if (value.Contains(bad, StringComparison.Ordinal))
            {
                return new BackupDestinationResolution(
                    BackupDestinationProblem.Unsafe,
                    null,
                    null,
                    $"The backup destination can't contain \"{bad}\", so no backup has been taken. Choose a location without it.");
            }
        }

        var kind = ParseKind(type);
        if (kind == null)
        {
            return new BackupDestinationResolution(
                BackupDestinationProblem.UnknownType,
                null,
                null,
                "The backup destination type isn't set to Disk or Url, so no backup has been taken. Set which kind of destination this is.");
        }

        // Only "://" marks a value as URL-like, and this one test decides both the
        // Url-without-address and the Disk-that-looks-like-a-URL mismatches.
        var looksLikeUrl = value.Contains("://", StringComparison.Ordinal);

        if (kind == BackupDestinationKind.Url)
        {
            if (!looksLikeUrl)
            {
                return new BackupDestinationResolution(
                    BackupDestinationProblem.TypeMismatch,
                    null,
                    null,
                    "The backup destination is set to Url but isn't one, so no backup has been taken. Check the address, or set the type to Disk if it's a path.");
            }

            if (!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return new BackupDestinationResolution(
                    BackupDestinationProblem.TypeMismatch,
                    null,
                    BackupDestinationKind.Url,
                    "A backup URL has to start with https://, so no backup has been taken. Backing up over plain http isn't supported.");
            }

            // TrimEnd removes every trailing "/", so a value ending in "//" loses both slashes.
            return new BackupDestinationResolution(
                BackupDestinationProblem.None,
                value.TrimEnd('/'),
                BackupDestinationKind.Url,
                $"Backups are written to {value.TrimEnd('/')}.");
        }

        if (looksLikeUrl)
        {
            return new BackupDestinationResolution(
                BackupDestinationProblem.TypeMismatch,
                null,
                null,
                "The backup destination is set to Disk but looks like a URL, so no backup has been taken. Set the type to Url, or correct the path.");
        }

        // A Disk value is returned exactly as trimmed, with no checks beyond the unsafe list and
        // the "://" test.
        return new BackupDestinationResolution(
            BackupDestinationProblem.None,
            value,
            BackupDestinationKind.Disk,
            $"Backups are written to {value}.");
    }

    private static BackupDestinationKind? ParseKind(string? type)
    {
        // Matching is exact apart from case, so "disk" parses, but " Disk" or null gives null and
        // therefore UnknownType.
        if (string.Equals(type, DiskType, StringComparison.OrdinalIgnoreCase))
            return BackupDestinationKind.Disk;
        if (string.Equals(type, UrlType, StringComparison.OrdinalIgnoreCase))
            return BackupDestinationKind.Url;
        return null;
    }
}

/*
 * Flags user databases whose data files and log files sit on a common volume. For each database
 * child of the target, it skips the four system databases, turns each file's physical path into a
 * volume key through ExtractVolume, and keeps separate case-insensitive sets for ROWS and LOG
 * files. A database produces one result only when both sets are non-empty and they intersect. That
 * result lists the shared volumes and the first data and log paths seen. Databases with no
 * resolvable paths produce nothing.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class DataLogSameVolumeCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_data_log_same_volume";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            // The comparison ignores case, so a database named "MASTER" or "TempDB" is skipped as
            // well.
            if (IsSystemDb(db.Name)) continue;

            // The sets hold each volume once even when several files share it, and they compare
            // without case, so "c:" and "C:" count as one volume.
            var dataDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var logDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? firstDataFile = null;
            string? firstLogFile = null;

            foreach (var file in db.ChildrenOfType("db.mssql.database.file"))
            {
                var physical = file.GetAttribute("db.mssql.database.file.physical_name");
                if (string.IsNullOrEmpty(physical)) continue;

                // A relative or unrecognised path gives null, and that file is left out of both
                // sets.
                var drive = ExtractVolume(physical);
                if (string.IsNullOrEmpty(drive)) continue;

                var fileType = file.GetAttribute("db.mssql.database.file.type");
                // File types other than ROWS and LOG match neither branch and are ignored.
                if (string.Equals(fileType, "ROWS", StringComparison.OrdinalIgnoreCase))
                {
                    dataDrives.Add(drive);
                    // ??= keeps only the first data path that has a resolvable volume; later data
                    // files only add their volumes to the set.
                    firstDataFile ??= physical;
                }
                else if (string.Equals(fileType, "LOG", StringComparison.OrdinalIgnoreCase))
                {
                    logDrives.Add(drive);
                    firstLogFile ??= physical;
                }
            }

            // A database that lacks either kind of file cannot overlap, so it is skipped.
            if (dataDrives.Count == 0 || logDrives.Count == 0) continue;

            // Example: data files on C: and D: with a log on D: give an overlap of [D:], which is
            // shown as "D:".
            var overlap = dataDrives.Intersect(logDrives, StringComparer.OrdinalIgnoreCase).ToList();
            if (overlap.Count == 0) continue;

            var result = new CheckResult(checkType)
            {
                ResourceId = db.ResourceId,
                ResourceName = db.Name,
                ObjectIdentifier = db.FullPath,
                Severity = 16,
                Inactive = false,
                Foreground = Color.White,
                Background = Color.FromArgb(240, 84, 30)
            };

            result.AddOutputText($"Data and log files on same volume for [{db.Name}].");
            result.AddFinding($"Database: [{db.Name}]");
            result.AddFinding($"Shared volume(s): {string.Join(", ", overlap)}");

            if (firstDataFile is not null)
                result.AddFinding($"Data file: {firstDataFile}");
            if (firstLogFile is not null)
                result.AddFinding($"Log file: {firstLogFile}");

            result.AddFinding("Data and log files on the same volume means a single disk failure loses both, and I/O patterns conflict.");

            result.OutputTooltip =
                $"Database: [{db.Name}]\r\n" +
                $"Shared volume: {string.Join(", ", overlap)}\r\n\r\n" +
                "Best practice is to separate data and log files onto different volumes for I/O performance and fault tolerance.";

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Returns a volume key. "C:\Data\x.mdf" gives "C:". "\\srv\share\db\x.mdf" splits into srv,
    /// share, db and x.mdf, which gives "\\srv\share". "/var/opt/mssql/x.mdf" gives "/var". Any
    /// other path returns null.
    /// </summary>
    private static string? ExtractVolume(string path)
    {
        if (path.Length >= 2 && path[1] == ':')
            return path[..2].ToUpperInvariant();

        if (path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return "\\\\" + parts[0] + "\\" + parts[1];
        }

        if (path.StartsWith('/'))
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1)
                return "/" + parts[0];
        }

        return null;
    }

    private static bool IsSystemDb(string name) =>
        string.Equals(name, "master", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "model", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase);
}

/*
 * Raises one MEDIUM-severity result when any volume holding TempDB files also holds files of
 * another database under the target server. It maps each file's physical path to a volume key,
 * either a drive letter or a \\server\share prefix, and builds a case-insensitive set of those
 * keys per database. It then tests the TempDB set for overlap against every other database node.
 * Both data and log files go into these sets.
 */
using System;
using System.Collections.Generic;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags when TempDB data files share a disk volume with other databases.
/// For best performance, TempDB should be on a dedicated fast storage volume.
/// </summary>
public sealed class TempDbSharedDiskCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.tempdb_on_shared_disk";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var tempDb = AdvancedSqlContext.FindTempDb(targetResource);
        if (tempDb == null) return results;

        // If no TempDB file has a path that resolves to a volume, there is nothing to compare, so
        // no result is raised.
        var tempDbVolumes = FileVolumes(tempDb);
        if (tempDbVolumes.Count == 0) return results;

        var resource = targetResource;
        var sharedWithOtherDbs = false;
        foreach (var db in resource.ChildrenOfType("db.mssql.database"))
        {
            // TempDB is skipped both by reference and by name, so another node named tempdb is not
            // counted as sharing with itself.
            if (ReferenceEquals(db, tempDb)) continue;
            if (string.Equals(db.Name, "tempdb", StringComparison.OrdinalIgnoreCase)) continue;
            // A single overlapping volume is enough, and the loop stops at the first database that
            // shares one.
            if (FileVolumes(db).Overlaps(tempDbVolumes)) { sharedWithOtherDbs = true; break; }
        }
        if (!sharedWithOtherDbs) return results;

        var checkResult = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = CheckResultSeverityEnum.MEDIUM,
            Inactive = false,
            Foreground = System.Drawing.Color.White,
            Background = System.Drawing.Color.FromArgb(247, 148, 29)
        };

        checkResult.AddOutputText("TempDB data files are on the same volume as other database files.");
        checkResult.AddFinding("Current: TempDB shares disk volume with other databases");
        checkResult.AddFinding("Recommended: Dedicated volume for TempDB");
        checkResult.AddFinding("TempDB is heavily used for sorts, hash joins, and temp tables. A dedicated fast volume reduces I/O contention.");
        checkResult.OutputTooltip = "TempDB shares a disk volume with other databases.\r\n\r\n" +
                                    "For best performance, place TempDB on a dedicated SSD/NVMe volume.";
        checkResult.Script = "-- Move TempDB files to a dedicated volume:\r\n" +
                             "-- 1. Identify current locations:\r\n" +
                             "SELECT name, physical_name FROM sys.master_files WHERE database_id = DB_ID('tempdb');\r\nGO\r\n\r\n" +
                             "-- 2. Change file locations (requires SQL Server restart):\r\n" +
                             "-- ALTER DATABASE [tempdb] MODIFY FILE (NAME = N'tempdev', FILENAME = N'T:\\tempdb\\tempdev.mdf');\r\n" +
                             "-- ALTER DATABASE [tempdb] MODIFY FILE (NAME = N'templog', FILENAME = N'T:\\tempdb\\templog.ldf');\r\n" +
                             "-- GO\r\n" +
                             "-- 3. Restart SQL Server service.\r\n";

        results.Add(checkResult);
        return results;
    }

    // The logical volume(s) a database's files live on (DB files + logs), derived
    // from each file's physical_name drive/share prefix.
    private static System.Collections.Generic.HashSet<string> FileVolumes(IResourceNode database)
    {
        // The set ignores case, so "d" and "D" resolve to the same volume. Files whose path yields
        // no volume are dropped.
        var volumes = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in database.ChildrenOfType("db.mssql.database.file"))
        {
            var volume = VolumeOf(f.GetAttribute("db.mssql.database.file.physical_name"));
            if (volume != null) volumes.Add(volume);
        }
        return volumes;
    }

    // Drive letter ("D") or UNC share ("\\server\share") of a physical path.
    private static string? VolumeOf(string? physicalPath)
    {
        if (string.IsNullOrWhiteSpace(physicalPath)) return null;
        // For a UNC path such as \\srv\share\dir\f.mdf, the leading backslashes are trimmed and
        // the rest is split, which gives \\srv\share. A path like \\srv with fewer than two parts
        // gives null.
        if (physicalPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var parts = physicalPath.TrimStart('\\').Split('\\');
            return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : null;
        }
        // For a path such as D:\data\db.mdf the colon is at index 1, which gives "D". A path with
        // no colon, or one that starts with a colon, gives null.
        var colon = physicalPath.IndexOf(':');
        return colon > 0 ? physicalPath[..colon] : null;
    }
}

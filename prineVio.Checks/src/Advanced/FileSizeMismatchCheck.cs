/*
 * For each database under the target, groups the data files by filegroup and sizes them from a
 * cached size_mb metric. It emits one CheckResult per filegroup whose largest file is more than
 * one and a half times its smallest. Each result lists every file's size and carries a script that
 * grows each smaller file to the largest size. Non-ROWS files and files with no positive size
 * never enter the comparison.
 */
using System.Collections.Generic;
using System.Linq;
using Desktop.Core.Check;
using Desktop.Core.LocalCache;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects data (ROWS) files within the same filegroup that have different sizes.
/// Unequal file sizes prevent proportional fill from distributing I/O evenly.
/// </summary>
public sealed class FileSizeMismatchCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_file_different_sizes";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        foreach (var db in targetResource.ChildrenOfType("db.mssql.database"))
        {
            // Group data files by filegroup
            var byFilegroup = new Dictionary<string, List<(IResourceNode file, long sizeMb)>>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var file in db.ChildrenOfType("db.mssql.database.file"))
            {
                // Only care about data files (ROWS), skip LOG and FILESTREAM
                var fileType = file.GetAttribute("db.mssql.database.file.type");
                if (!string.Equals(fileType, "ROWS", System.StringComparison.OrdinalIgnoreCase)) continue;

                // A file with no dataspace name is counted under PRIMARY.
                var filegroup = file.GetAttribute("db.mssql.database.file.dataspace_name") ?? "PRIMARY";
                var sizeMb = file.GetMetricLong("db.mssql.database.file.size_mb");

                // A missing, zero or negative size leaves the file out, so it neither counts
                // toward the two-file minimum nor sets the smallest size.
                if (sizeMb is not { } s || s <= 0) continue;

                if (!byFilegroup.TryGetValue(filegroup, out var files))
                {
                    files = new List<(IResourceNode, long)>();
                    byFilegroup[filegroup] = files;
                }
                files.Add((file, s));
            }

            foreach (var (filegroup, files) in byFilegroup)
            {
                if (files.Count < 2) continue;

                var minSize = files.Min(static f => f.sizeMb);
                var maxSize = files.Max(f => f.sizeMb);

                // Flagged only above a 50% spread: with files of 100 and 150 MB, 150 <= 150 skips
                // the filegroup, while 100 and 151 MB is reported.
                if (maxSize <= minSize * 1.50) continue;

                // The filegroup is appended to the database path in ObjectIdentifier, so each
                // filegroup of one database gets its own identifier.
                var result = new CheckResult(checkType)
                {
                    ResourceId = db.ResourceId,
                    ResourceName = db.Name,
                    ObjectIdentifier = db.FullPath + "/" + filegroup,
                    Severity = 16,
                    Inactive = false,
                    Foreground = System.Drawing.Color.White,
                    Background = System.Drawing.Color.FromArgb(240, 84, 30),
                };

                var fileSizes = string.Join(", ", files.Select(static f => $"[{f.file.Name}]={f.sizeMb} MB"));

                result.AddOutputText($"Data files in [{db.Name}].{filegroup} have different sizes.");
                result.AddFinding($"Database: [{db.Name}], Filegroup: {filegroup}");
                result.AddFinding($"Files: {fileSizes}");
                result.AddFinding($"Smallest: {minSize} MB, Largest: {maxSize} MB");
                result.AddFinding("Unequal file sizes prevent proportional fill from distributing I/O evenly.");

                result.OutputTooltip = $"Database: [{db.Name}]\r\n" +
                    $"Filegroup: {filegroup}\r\n" +
                    $"Min: {minSize} MB, Max: {maxSize} MB\r\n\r\n" +
                    "All data files in a filegroup should be the same size for optimal proportional fill.";

                // Script: grow smaller files to match the largest
                var safeDb = db.Name.Replace("]", "]]");
                var script = "";
                foreach (var (file, sz) in files)
                {
                    // Files already at the largest size need no statement; for files of 100, 100
                    // and 200 MB, the script grows both 100 MB files to 200MB.
                    if (sz >= maxSize) continue; // already matches max, skip
                    // Single quotes are doubled because the logical name sits inside an N'...'
                    // string literal, while the database name is bracket-escaped instead.
                    var safeName = file.Name.Replace("'", "''");
                    script += $"ALTER DATABASE [{safeDb}]\r\n" +
                        $"MODIFY FILE (NAME = N'{safeName}', SIZE = {maxSize}MB);\r\nGO\r\n";
                }

                if (!string.IsNullOrEmpty(script))
                    result.Script = script;

                findings.Add(result);
            }
        }

        return findings;
    }
}

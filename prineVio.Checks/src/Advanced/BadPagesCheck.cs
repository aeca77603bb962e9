/*
 * Reads a suspect-page count from the target database node and turns a positive count into a
 * single red, high-severity result carrying findings, a tooltip and a review script. Any other
 * input returns an empty list, so callers can treat "no result" as "no suspect pages reported".
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags entries in <c>msdb.dbo.suspect_pages</c> — pages the storage engine
/// marked as suspect due to I/O errors, checksum failures or torn writes.
/// This indicates physical data corruption and should be investigated immediately.
/// </summary>
public sealed class BadPagesCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.db_bad_pages";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        // The bad_pages_count attribute wins; suspect_pages_count is read only when the first
        // attribute is null.
        var raw = targetResource.GetAttribute("db.mssql.database.bad_pages_count") ??
                  targetResource.GetAttribute("db.mssql.database.suspect_pages_count");
        if (raw is null) return results;
        // Non-numeric, zero or negative values give no result: "0" or "abc" return the empty list,
        // while "3" goes on to build one result.
        if (!int.TryParse(raw, out var count) || count <= 0) return results;

        // ObjectIdentifier is the node's full path, so the finding points at the database node
        // itself.
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 28,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0xCF, 0x00, 0x0F),
        };

        result.AddOutputText($"{count} suspect page(s) detected — possible data corruption.");
        result.AddFinding($"Suspect pages in msdb.dbo.suspect_pages: {count}");
        result.AddFinding("This indicates physical data corruption that requires immediate investigation.");
        result.AddFinding("Run DBCC CHECKDB on affected databases. Restore from backup if corruption is confirmed.");
        result.OutputTooltip = $"Suspect pages: {count}\r\n\r\n" +
            "Entries in msdb.dbo.suspect_pages indicate I/O errors or data corruption. " +
            "This is a critical finding that requires immediate attention.";
        // Only the SELECT runs as written; the CHECKDB and repair lines stay commented out with a
        // placeholder database name, so the operator must fill them in and run them deliberately.
        result.Script =
            "-- Review suspect pages:\r\n" +
            "SELECT DB_NAME(database_id) AS DatabaseName, file_id, page_id,\r\n" +
            "  event_type, error_count, last_update_date\r\n" +
            "FROM msdb.dbo.suspect_pages\r\n" +
            "WHERE event_type IN (1, 2, 3);\r\n" +
            "GO\r\n\r\n" +
            "-- Run DBCC CHECKDB on affected databases:\r\n" +
            "-- DBCC CHECKDB (N'<database_name>') WITH NO_INFOMSGS, ALL_ERRORMSGS;\r\n" +
            "-- GO\r\n\r\n" +
            "-- For repair (data loss possible - last resort):\r\n" +
            "-- ALTER DATABASE [<database_name>] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;\r\n" +
            "-- DBCC CHECKDB (N'<database_name>', REPAIR_ALLOW_DATA_LOSS);\r\n" +
            "-- ALTER DATABASE [<database_name>] SET MULTI_USER;\r\n";

        results.Add(result);
        return results;
    }
}

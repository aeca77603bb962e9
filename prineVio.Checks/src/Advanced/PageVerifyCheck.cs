/*
 * Flags a database whose PAGE_VERIFY option is anything other than CHECKSUM and returns at most
 * one result per call, with a script that switches the option to CHECKSUM. NONE is graded more
 * severe than TORN_PAGE_DETECTION or any unrecognised value, and each case gets its own finding
 * and tooltip.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Detects databases that are not using the recommended PAGE_VERIFY = CHECKSUM setting.
/// </summary>
public sealed class PageVerifyCheck : IAdvancedCheck
{
    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    public string CheckTypeName => "db.mssql.db_page_verify";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        string? pageVerify = targetResource.GetAttribute("db.mssql.database.page_verify_option_desc");

        // A missing or empty attribute gives no result at all rather than a guess about the
        // setting.
        if (string.IsNullOrEmpty(pageVerify))
        {
            return results;
        }

        // Trimming lets a padded value such as " CHECKSUM " still match, and the trimmed text is
        // what the findings and tooltip show.
        string normalized = pageVerify.Trim();

        if (normalized.Equals("CHECKSUM", StringComparison.OrdinalIgnoreCase))
        {
            return results;
        }

        string databaseName = targetResource.Name;
        var isNone = normalized.Equals("NONE", StringComparison.OrdinalIgnoreCase);
        var isTornPageDetection = normalized.Equals("TORN_PAGE_DETECTION", StringComparison.OrdinalIgnoreCase);

        // NONE gets severity 21 with a red background; TORN_PAGE_DETECTION and any other
        // non-CHECKSUM value share severity 18 with the orange background.
        int severity = isNone ? 21 : 18;
        Color background = isNone ? Color.FromArgb(207, 0, 15) : Color.FromArgb(240, 84, 30);

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = databaseName,
            ObjectIdentifier = targetResource.FullPath,
            Severity = severity,
            Inactive = false,
            Foreground = Color.White,
            Background = background
        };

        result.AddOutputText($"PAGE_VERIFY is set to {normalized} on [{databaseName}].");

        result.AddFinding("Current: PAGE_VERIFY = " + normalized);
        result.AddFinding("Recommended: PAGE_VERIFY = CHECKSUM");

        if (isNone)
        {
            result.AddFinding("No page verification is being performed — I/O corruption will go undetected.");
            result.OutputTooltip =
                $"Database: [{databaseName}]\r\n" +
                $"Current: PAGE_VERIFY = NONE\r\n" +
                $"Recommended: PAGE_VERIFY = CHECKSUM\r\n\r\n" +
                $"With PAGE_VERIFY set to NONE, corruption from hardware or driver issues will go undetected " +
                $"until the data is accessed, potentially causing data loss.";
        }
        else if (isTornPageDetection)
        {
            result.AddFinding("TORN_PAGE_DETECTION only detects incomplete writes; CHECKSUM detects any data modification.");
            result.OutputTooltip =
                $"Database: [{databaseName}]\r\n" +
                $"Current: PAGE_VERIFY = TORN_PAGE_DETECTION\r\n" +
                $"Recommended: PAGE_VERIFY = CHECKSUM\r\n\r\n" +
                $"CHECKSUM is superior because it covers a wider range of corruption scenarios " +
                $"including bit-flips in storage. TORN_PAGE_DETECTION was the default before SQL Server 2005.";
        }
        else
        {
            // A value that is neither NONE, TORN_PAGE_DETECTION nor CHECKSUM is still reported,
            // with the same script as the known cases.
            result.AddFinding($"Unexpected value '{normalized}'.");
            result.OutputTooltip =
                $"Database: [{databaseName}]\r\n" +
                $"Current: PAGE_VERIFY = {normalized}\r\n" +
                $"Recommended: PAGE_VERIFY = CHECKSUM";
        }

        // Every branch above ends here, so the remedy script is identical whatever the current
        // value.
        result.Script = AdvancedSqlContext.AlterDatabaseSet(databaseName, "PAGE_VERIFY CHECKSUM");

        results.Add(result);

        return results;
    }
}

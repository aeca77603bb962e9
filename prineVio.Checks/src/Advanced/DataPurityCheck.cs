/*
 * Reports one database whose stored DBCC flags value is present and differs from 2, the value its
 * own output calls data purity enabled. It reads the integer attribute from the target resource
 * and returns an empty list when the attribute is missing or already 2. Otherwise it builds one
 * result with findings, a tooltip and a script that runs DBCC CHECKDB WITH DATA_PURITY in that
 * database.
 */
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

public sealed class DataPurityCheck : IAdvancedCheck
{
    public string CheckTypeName => "db.mssql.data_purity";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var results = new List<CheckResult>();

        var flags = targetResource.GetInt("db.mssql.database.dbcc_flags");
        // A missing value is treated as unknown rather than as disabled, so no result is raised.
        if (flags is null || flags == 2)
            return results;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 20,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(240, 84, 30)
        };

        result.AddOutputText($"Data purity checks are not enabled on [{targetResource.Name}].");
        result.AddFinding($"Current: DBCC flags = {flags}");
        result.AddFinding("Recommended: DBCC flags = 2 (data purity enabled)");
        result.AddFinding("Data purity validates that column values fall within the valid domain for their data type.");
        result.OutputTooltip =
            $"Database: [{targetResource.Name}]\r\n" +
            $"Current: DBCC flags = {flags}\r\n" +
            "Recommended: DBCC flags = 2\r\n\r\n" +
            "Databases upgraded from SQL Server 2005 or earlier may not have data purity checks enabled. " +
            "Running DBCC CHECKDB WITH DATA_PURITY will enable the flag after the first clean run.";
        // Doubling each ] keeps a database name that contains ] valid inside the bracketed USE
        // identifier.
        result.Script =
            $"USE [{targetResource.Name.Replace("]", "]]")}];\r\n" +
            "GO\r\n" +
            "DBCC CHECKDB WITH DATA_PURITY;\r\n";

        results.Add(result);
        return results;
    }
}

#if PRINEVIO_ENTERPRISE
using System;
using System.Collections.Generic;
using System.Drawing;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Flags user databases whose last DBCC CHECKDB is missing or older than the warning
/// threshold (default 7 days). Reads the <c>db.mssql.database.days_since_checkdb</c>
/// attribute and evaluates it in C# against the warning and critical thresholds.
/// </summary>
public sealed class DbccCheckdbOverdueCheck : IAdvancedCheck
{
    private const double DefaultWarningDays = 7.0;
    private const double DefaultCriticalDays = 30.0;

    public string CheckTypeName => "db.mssql.dbcc_checkdb_overdue";

    public IReadOnlyList<CheckResult> Run(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource)
    {
        var findings = new List<CheckResult>();

        long warningDays = (long)(checkType.Thresholds?.Warning ?? DefaultWarningDays);
        long criticalDays = (long)(checkType.Thresholds?.Critical ?? DefaultCriticalDays);

        long? days = targetResource.GetLong("db.mssql.database.days_since_checkdb");
        if (!days.HasValue)
        {
            // No CHECKDB date recorded. Only flag "never ran" when the database has been
            // audited at all; the dbcc_flags attribute is used as a proxy for that.
            long? dbccFlags = targetResource.GetLong("db.mssql.database.dbcc_flags");
            if (!dbccFlags.HasValue) return findings;   // no fact data at all — skip

            findings.Add(NeverRun(checkType, serverResource, targetResource, criticalDays));
            return findings;
        }

        long daysValue = days.Value;
        if (daysValue <= warningDays) return findings;   // within threshold

        bool isSeverelyOverdue = daysValue > criticalDays;

        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = isSeverelyOverdue ? 20 : 16,
            Inactive = false,
            Foreground = Color.White,
            Background = isSeverelyOverdue ? Color.FromArgb(0xCF, 0x00, 0x0F) : Color.FromArgb(0xF0, 0x54, 0x1E),
        };

        result.AddOutputText($"DBCC CHECKDB overdue on [" + targetResource.Name + "].");
        result.AddFinding($"Current: days since last CHECKDB = {daysValue}");
        result.AddFinding($"Recommended: run CHECKDB at least every {warningDays} days");

        if (isSeverelyOverdue)
            result.AddFinding($"Severely overdue (>{criticalDays} days) — database corruption may go undetected.");

        result.OutputTooltip =
            $"Database: [{targetResource.Name}]\r\n" +
            $"Days since last CHECKDB: {daysValue}\r\n" +
            $"Warning threshold: {warningDays} days\r\n" +
            $"Critical threshold: {criticalDays} days";

        result.Script = CheckdbScript(serverResource, targetResource);
        findings.Add(result);
        return findings;
    }

    private static CheckResult NeverRun(CheckType checkType, IResourceNode serverResource, IResourceNode targetResource, long criticalDays)
    {
        var result = new CheckResult(checkType)
        {
            ResourceId = targetResource.ResourceId,
            ResourceName = targetResource.Name,
            ObjectIdentifier = targetResource.FullPath,
            Severity = 24,
            Inactive = false,
            Foreground = Color.White,
            Background = Color.FromArgb(0xCF, 0x00, 0x0F),
        };

        result.AddOutputText($"DBCC CHECKDB has never run on [" + targetResource.Name + "].");
        result.AddFinding("Current: no consistency check has ever been recorded for this database");
        result.AddFinding($"Recommended: run CHECKDB now, then at least every {criticalDays} days");
        result.AddFinding("Corruption on this database would go undetected until it caused a failure.");
        result.OutputTooltip =
            $"Database: [{targetResource.Name}]\r\n" +
            $"Last CHECKDB: never\r\n" +
            $"Critical threshold: {criticalDays} days";

        result.Script = CheckdbScript(serverResource, targetResource);
        return result;
    }

    // ---- T-SQL snippet for the operator ----

    private static string CheckdbScript(IResourceNode serverResource, IResourceNode targetResource)
    {
        var caps = SqlServerCapabilities.For(serverResource);

        var dbSizeGb = targetResource.GetMetricLong("db.mssql.database.io.size_on_disk_mb") is { } mb && mb > 0 ? mb / 1024.0 : (double?)null;

        long rawDbccFlags = targetResource.GetLong("db.mssql.database.dbcc_flags") ?? 0;
        bool hasDbccFlags = rawDbccFlags != 0;

        var opts = CheckdbOptionBuilder.ForRoutineCheck(caps, dbSizeGb, hasDbccFlags);

        string dbName = targetResource.Name;
        return AdvancedSqlContext.UseDatabase(dbName) + "DBCC CHECKDB" + opts.ToWithClause() + ";\r\n";
    }
}
#endif

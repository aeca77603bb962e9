using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using Advisor.Core.Reporting;
using Advisor.Core.Runner;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using Alvavan.Shared.Utility;
using Examples.Advisor;
using Stubs.SqlServer;
using Xunit;

namespace Advisor.Core.Tests;

// A whole advise run, as the Advisor example does it, on the SQL Server stand-in's instance fixture.
public class AdviseStandInTests
{
    [Fact]
    public async Task The_loaders_fill_the_model_and_the_checks_report_the_fixture_values()
    {
        SqlServerVersionUtil.BuildListUrl = "http://127.0.0.1:9/builds"; // nothing listens: no build list
        using var standIn = SqlServerStandIn.Start(Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", "advisor-instance.json")));
        ConnectionState connection = SqlUtil.CreateConnection("tests", standIn.ConnectionString);
        var server = new Server("SQL01") { ServerType = connection.ServerType! };
        var instance = new Instance(server, connection);
        var host = new HeadlessHost();
        var runner = new AdviseRunner(host, host, host, host, host, new StoreCache(null, null)) { AdviseProgressView = host };
        host.Runner = runner;

        // Without the licence the run is refused and no check runs.
        var refused = await runner.RunAsync(instance, new AdviseJob(server, false), canAccessAdvisor: false);
        Assert.StartsWith("Unauthorised: License does not cover access to advisor.", Assert.Single(refused.Results.Values.SelectMany(r => r)).OutputText);
        Assert.Null(runner.Report);

        await runner.RunAsync(instance, new AdviseJob(server, false), canAccessAdvisor: true);

        Assert.Equal((8, 576, "16.0.4135.4"), (instance.CpuCores, instance.MaxWorkerCount, instance.ProductVersion));
        Database sales = instance.Databases.Single(d => d.Name == "Sales");
        Assert.True(sales.Properties!.AutoShrink);
        Assert.Equal(["Sales", "Sales_log"], sales.Files!.Select(f => f.Name));
        Table orders = Assert.Single(sales.Tables!);
        Assert.Equal(4, orders.Columns!.Count);
        Assert.Equal(3, orders.Indexes!.Count);

        var findings = runner.Report.FindingsList;
        AdviseSeverity Severity(AdvisorCheck check, string subject) => findings.Single(f => f.Check == check && f.ObjectDesc == subject).Severity;
        Assert.Equal(AdviseSeverity.High, Severity(AdvisorCheck.DB_AUTO_SHRINK, "Sales"));
        Assert.Equal(AdviseSeverity.Pass, Severity(AdvisorCheck.DB_AUTO_SHRINK, "master"));
        Assert.Equal(AdviseSeverity.High, Severity(AdvisorCheck.INSTANCE_XP_CMDSHELL, "SQL01"));
        // The CLR script ends each batch on its own line and switches advanced options off once.
        string clr = findings.Single(f => f.Check == AdvisorCheck.INSTANCE_CLR_INTEGRATION).Actions.OfType<AdviseReportActionShowSql>().Single().Script;
        Assert.Equal((false, 1), (System.Text.RegularExpressions.Regex.IsMatch(clr, "GO(?!\r\n|$)"), clr.Split("@configvalue = N'0'").Length - 1));
        Assert.Contains(findings, f => f.Check == AdvisorCheck.TABLE_DUPLICATE_INDEXES && f.Severity > AdviseSeverity.Pass);
        Assert.Equal(AdviseSeverity.Low, Severity(AdvisorCheck.DB_OWNER_INVALID, "Billing")); // its owner's login is gone
        Assert.Equal(AdviseSeverity.Pass, Severity(AdvisorCheck.TEMP_DB_ON_SHARED_DISK, "tempdb"));
        // tempdb's one data file grows by 8192 pages, which the added files repeat in KB.
        Assert.Contains("FILEGROWTH = 65536KB", findings.Single(f => f.Check == AdvisorCheck.TEMP_DB_FILE_COUNT).Actions.OfType<AdviseReportActionShowSql>().Single().Script);
        // One worker runs Sales, Billing, then Orders: Orders' missing-index query runs in Sales again.
        Assert.Equal(AdviseSeverity.Medium, Severity(AdvisorCheck.TABLE_SUGGESTED_INDEX, "[Sales].[dbo].[Orders]"));
        var heap = findings.Single(f => f.Check == AdvisorCheck.TABLE_SUGGESTED_INDEX && f.ObjectDesc == "[Billing].[dbo].[Payments]");
        Assert.DoesNotContain("could replace", string.Join(" ", heap.Findings)); // the heap is no index to drop

        // The fixture refuses the agent-job query with error 229: the check becomes an error finding.
        var agentJobs = findings.Single(f => f.Check == AdvisorCheck.INSTANCE_AGENT_JOBS_NON_VALID_OWNERS);
        Assert.Equal(AdviseSeverity.Error, agentJobs.Severity);
        Assert.Contains("The SELECT permission was denied on the object 'sysjobs'", string.Join(" ", agentJobs.Findings));

        // A second run on the same runner checks everything again.
        await runner.RunAsync(instance, new AdviseJob(server, false), canAccessAdvisor: true);
        Assert.Equal(findings.Count, runner.Report.FindingsList.Count);
    }
}

/*
 * Tests how an advise report files findings against estate objects, returns them for an object
 * together with its children, lists what was advised and drops them by check. It also tests how
 * report actions pass their object or script to the host's dialogs, using RecordingDialogs to
 * capture what each action asked for.
 */
using Advisor.Core.Check;
using Advisor.Core.Reporting;
using Advisor.Core.Runner;
using Xunit;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Tests;

public class ReportTests
{
    [Fact]
    public void Findings_are_found_by_object_with_their_children_and_removed_by_check()
    {
        var estate = new Estate();
        Index index = estate.AddIndex("IX_a", Index.Types.NONCLUSTERED, ["a"]);
        // The job names two databases, but only Sales exists in the estate, and the advised list
        // below holds Sales alone.
        var job = new AdviseJob(estate.Server, false) { SpecificDatabases = ["Sales", "Other"] };
        var report = new AdviseReport(estate.Instance, job, "r");
        report.AddFinding(new AdviseReportItemBuilder(AdvisorCheck.DB_AUTO_CLOSE, estate.Database).IsMediumSeverity().WithFinding("auto close"));
        report.AddFinding(new AdviseReportItemBuilder(AdvisorCheck.TABLE_DUPLICATE_INDEXES, estate.Table).IsPass().WithFinding("none"));
        report.AddFinding(new AdviseReportItemBuilder(AdvisorCheck.TABLE_OVERLAPPING_INDEXES, index).IsMediumSeverity().WithFinding("overlapped"));

        // The database's own finding, its table's pass finding and its index's finding give 3, so
        // pass findings count too.
        Assert.Equal(3, report.GetFindingsAndChildren(estate.Database).Count);
        Assert.Equal(["overlapped"], report.GetFindings(index).SelectMany(f => f.Findings));
        Assert.Equal([estate.Database], report.GetDatabasesAdvised());
        Assert.Equal([estate.Table], report.GetTablesAdvised(estate.Database));

        // Only the index's finding goes; the database and table findings remain, giving 2.
        report.RemoveFindingsForCheck(AdvisorCheck.TABLE_OVERLAPPING_INDEXES);
        Assert.Empty(report.GetFindings(index));
        Assert.Equal(2, report.GetAllFindings().Count);
    }

    [Fact]
    public void Finding_actions_hand_their_object_and_script_to_the_hosts_dialogs()
    {
        var estate = new Estate();
        Index keep = estate.AddIndex("IX_keep", Index.Types.NONCLUSTERED, ["a", "b"]);
        Index drop = estate.AddIndex("IX_drop", Index.Types.NONCLUSTERED, ["a"]);
        var dialogs = new RecordingDialogs();

        // Each action gets its own Create() call, but RecordingDialogs returns itself, so Shown
        // collects all three lines in the order performed.
        var showSql = new AdviseReportActionShowSql(drop, "View Script", drop.GetDropSql(estate.Table), dialogs.Create());
        var properties = new AdviseReportActionShowProperties(drop, dialogs.Create());
        var compare = new AdviseReportActionCompareIndexes(new[] { keep, drop }, new[] { "Index to Keep", "Index to Drop" }, dialogs.Create());
        foreach (IAdviseReportAction action in new IAdviseReportAction[] { showSql, properties, compare })
            action.PerformAction();

        // The SQL line is the action's title, then the server's Name, then the drop script.
        // Properties uses the index's full bracketed description, and the compare line pairs each
        // title with its index.
        Assert.Equal([
            "View Script on prod: USE [Sales];\r\nDROP INDEX [IX_drop] ON [dbo].[Orders];",
            "properties [Sales].[dbo].[Orders].[IX_drop]",
            "Compare Indexes: Index to Keep=IX_keep, Index to Drop=IX_drop"], dialogs.Shown);
        Assert.Equal(drop.GetDropSql(estate.Table), showSql.GetSqlForFile());
        // Only the SQL action yields text for a file; the properties action gives null.
        Assert.Null(properties.GetSqlForFile());
        Assert.Equal("Index Properties", properties.GetName());
    }
}

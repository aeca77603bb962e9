using Compare.Core.Helpers;
using Compare.Core.Models;
using Compare.Core.Services;
using Stubs.SqlServer;
using Xunit;

namespace Compare.Core.Tests;

// The Compare example's job, captured on two SQL Server stand-ins whose fixtures differ in a few values.
public class CaptureTests
{
    [Fact]
    public void A_value_that_differs_between_two_captured_instances_is_flagged()
    {
        var jobPath = Path.Combine(AppContext.BaseDirectory, "job.json");
        ComparisonJob job = ComparisonHelper.ReadInputFile(jobPath, "");
        var standIns = job.Servers.Select(s => SqlServerStandIn.Start(Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", $"compare-{s.Name}.json")))).ToList();
        try
        {
            for (var i = 0; i < standIns.Count; i++)
                job.Servers[i].ConnectionString = standIns[i].ConnectionString;

            ComparisonSnapshot snapshot = ComparisonSnapshotCapturer.RunQueries(job, 2, (_, _, _, _) => { })!;

            Assert.All(snapshot.Servers, s => Assert.Equal(4, s.Queries.Count)); // the server queries and one per database
            var columns = snapshot.Servers.Select(s => new ComparisonSnapshotServerWrapper(s, snapshot)).ToList();
            var rows = ComparisonHelper.ParseComparisonData([snapshot]).Select(r => r.CompareAndSortCells(columns)).ToList();
            ComparisonResultRow Row(string key, string column) => rows.Single(r => r.ObjectDesc == key && r.PropertyDesc == column);

            Assert.True(Row("max degree of parallelism", "value_in_use").Cells[1].Warning);
            Assert.False(Row("cost threshold for parallelism", "value_in_use").HasDifference());
            Assert.Equal(["FULL", "SIMPLE"], Row("Sales", "recovery_model_desc").Cells.Select(c => c.Value));
            Assert.True(Row("Sales", "recovery_model_desc").HasDifference());
            Assert.False(Row("master", "recovery_model_desc").HasDifference());
            Assert.Equal([(false, false), (false, true)], Row("Sales", "is_auto_shrink_on").Cells.Select(c => (c.Bad, c.Warning))); // bits are 1/0
            // test refuses the agent-job query: an error cell, and test's other values are kept.
            Assert.Contains("SELECT permission was denied", Row("nightly backup", "enabled").Cells[1].Error);

            // A second read of the same job, captured again: its comparisons are the same, so no row doubles.
            ComparisonJob again = ComparisonHelper.ReadInputFile(jobPath, "");
            again.Servers.ForEach(s => s.ConnectionString = job.Servers.Single(j => j.Name == s.Name).ConnectionString);
            Assert.Equal(rows.Count, ComparisonHelper.ParseComparisonData([snapshot, ComparisonSnapshotCapturer.RunQueries(again, 2, (_, _, _, _) => { })!]).Count);
        }
        finally
        {
            standIns.ForEach(s => s.Dispose());
        }
    }
}

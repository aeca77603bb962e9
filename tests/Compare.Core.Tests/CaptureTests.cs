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
        ComparisonJob job = ComparisonHelper.ReadInputFile(Path.Combine(AppContext.BaseDirectory, "job.json"), "");
        var standIns = job.Servers.Select(s => SqlServerStandIn.Start(Fixture.Load(Path.Combine(AppContext.BaseDirectory, "fixtures", $"compare-{s.Name}.json")))).ToList();
        try
        {
            for (var i = 0; i < standIns.Count; i++)
                job.Servers[i].ConnectionString = standIns[i].ConnectionString;

            ComparisonSnapshot snapshot = ComparisonSnapshotCapturer.RunQueries(job, 2, (_, _, _, _) => { })!;

            Assert.All(snapshot.Servers, s => Assert.Equal(3, s.Queries.Count)); // the server query and one per database
            var columns = snapshot.Servers.Select(s => new ComparisonSnapshotServerWrapper(s, snapshot)).ToList();
            var rows = ComparisonHelper.ParseComparisonData([snapshot]).Select(r => r.CompareAndSortCells(columns)).ToList();
            ComparisonResultRow Row(string key, string column) => rows.Single(r => r.ObjectDesc == key && r.PropertyDesc == column);

            Assert.True(Row("max degree of parallelism", "value_in_use").Cells[1].Warning);
            Assert.False(Row("cost threshold for parallelism", "value_in_use").HasDifference());
            Assert.Equal(["FULL", "SIMPLE"], Row("Sales", "recovery_model_desc").Cells.Select(c => c.Value));
            Assert.True(Row("Sales", "recovery_model_desc").HasDifference());
            Assert.False(Row("master", "recovery_model_desc").HasDifference());
        }
        finally
        {
            standIns.ForEach(s => s.Dispose());
        }
    }
}

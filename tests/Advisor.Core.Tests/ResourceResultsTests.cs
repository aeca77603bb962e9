/*
 * Tests turning an advise report into per-check results. AdvisorCheckResultsForServer matches
 * estate objects to the resources in a StoreCache, sets their ResourceIds and groups the results
 * by check Guid. The test also shows how error, ignored and unmatched findings come through.
 */
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using Advisor.Core.Reporting;
using Advisor.Core.Runner;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources.DataTransferObjects;
using Xunit;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Tests;

public class ResourceResultsTests
{
    [Fact]
    public void Report_findings_become_results_by_check_mapped_to_stored_resources()
    {
        var estate = new Estate();
        Index index = estate.AddIndex("IX_a", Index.Types.NONCLUSTERED, ["a"]);
        Index heap = estate.AddIndex("", Index.Types.HEAP, []);
        // The cache holds the server "prod" as resource 10 and Sales as resource 11. Sales is
        // related to prod through mapping type 3, named "child". No resource matches the index.
        var cache = new StoreCache(
            [
                new RelatedResourceDto { ResourceId = 10, ResourceName = "prod", ResourceTypeId = (int)ResourceTypeEnum.Server },
                new RelatedResourceDto { ResourceId = 11, ResourceName = "Sales", ResourceTypeId = (int)ResourceTypeEnum.Database, MappingTypeId = 3, RelatedResourceName = "prod", RelatedResourceTypeId = (int)ResourceTypeEnum.Server },
            ],
            [new MappingType { MappingTypeId = 3, Name = "child" }]);
        var report = new AdviseReport(estate.Instance, new AdviseJob(estate.Server, false), "r");
        report.AddFinding(new AdviseReportItemBuilder(AdvisorCheck.DB_AUTO_CLOSE, estate.Database).IsError().WithFinding("could not read").WithFinding("retry"));
        report.AddFinding(new AdviseReportItemBuilder(AdvisorCheck.TABLE_OVERLAPPING_INDEXES, index).IsMediumSeverity().WithFinding("overlapped"));
        // The heap also has a finding under this check, yet only one result for it comes out
        // below, named IX_a.
        report.AddFinding(new AdviseReportItemBuilder(AdvisorCheck.TABLE_OVERLAPPING_INDEXES, heap).IsMediumSeverity().WithFinding("heap"));
        // The second finding, the overlap on IX_a, is marked Ignored; its result comes out
        // Inactive.
        report.GetAllFindings()[1].Status = AdviseReportItem.DoneStatus.Ignored;

        var results = new AdvisorCheckResultsForServer(cache);
        results.AddResults(report);

        // The map is the estate's own Server object, and matching by name sets ResourceId 10 on
        // the server and 11 on the database.
        Assert.Same(estate.Server, results.ResourceMap);
        Assert.Equal(10, estate.Server.ResourceId);
        Assert.Equal(11, estate.Database.ResourceId);
        AdvisorCheckResult database = Assert.Single(results.Results[AdvisorCheck.DB_AUTO_CLOSE.Guid]);
        Assert.Equal(("Sales", 3, "prod"), (database.ResourceMapping.ResourceName, database.ResourceMapping.MappingTypeId, database.ResourceMapping.RelatedResourceName));
        Assert.True(database.IsError);
        // The error finding's two lines are joined with ", " into one OutputText, and IsError is
        // set.
        Assert.Equal("could not read, retry", database.OutputText);
        AdvisorCheckResult overlap = Assert.Single(results.Results[AdvisorCheck.TABLE_OVERLAPPING_INDEXES.Guid]);
        Assert.Equal("IX_a", overlap.ResourceMapping.ResourceName);
        Assert.True(overlap.Inactive);
        // IX_a has no cached resource, so its ResourceId is -1 while its result still carries its
        // name.
        Assert.Equal(-1, index.ResourceId);
    }
}

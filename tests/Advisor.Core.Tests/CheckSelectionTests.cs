/*
 * Tests which advisor checks an AdviseJob picks from its server's type, with or without a category
 * filter.
 */
using Advisor.Core.AdvisorProperties;
using Advisor.Core.Check;
using Advisor.Core.Runner;
using Alvavan.Shared.Estate.Resources;
using Xunit;

namespace Advisor.Core.Tests;

public class CheckSelectionTests
{
    /// <summary>
    /// The server is a throwaway named "s"; with no category the two-argument constructor is used,
    /// otherwise the category is passed on as well.
    /// </summary>
    private static AdviseJob JobFor(ServerType type, AdviseCategory? category = null)
    {
        var server = new Server("s") { ServerType = type };
        return category == null ? new AdviseJob(server, false) : new AdviseJob(server, false, category.Value);
    }

    [Fact]
    public void A_job_holds_the_checks_of_its_server_kind_less_the_housekeeping_only_ones()
    {
        AdviseJob onPremises = JobFor(ServerType.SqlServer2019);
        AdviseJob azure = JobFor(ServerType.AzureDb);

        Assert.All(onPremises.Checks, c => Assert.Contains(ServerType.SqlServer2019, c.ServerVersions));
        Assert.All(azure.Checks, c => Assert.Contains(ServerType.AzureDb, c.ServerVersions));
        // Both server kinds must get checks, and the on-premises 2019 set must be the larger of
        // the two.
        Assert.True(onPremises.Checks.Count > azure.Checks.Count && azure.Checks.Count > 0);
        // A check whose only category is housekeeping is expected never to land in a job built
        // without a category.
        Assert.DoesNotContain(onPremises.Checks, c => c.Categories.Count == 1 && c.IsCategoryHousekeeping());
        // SQL Server 2005 gets no checks at all, so a job for it has nothing to run.
        Assert.Empty(JobFor(ServerType.SqlServer2005).Checks);
        Assert.True(onPremises.IsAdviseInstance() && onPremises.IsAdviseTempdb() && onPremises.IsAdviseDatabases() && onPremises.IsAdviseTables());
        Assert.All(onPremises.GetSteps(AdviseSubject.TABLE), c => Assert.Equal(AdviseSubject.TABLE, c.Subject));
    }

    [Fact]
    public void A_category_job_keeps_only_that_category()
    {
        AdviseJob security = JobFor(ServerType.SqlServer2019, AdviseCategory.SECURITY);

        Assert.NotEmpty(security.Checks);
        Assert.All(security.Checks, c => Assert.Contains(AdviseCategory.SECURITY, c.Categories));
        // The count must equal the category's registered checks that list 2019, so the job drops
        // none that fit.
        Assert.Equal(AdvisorCheck.GetChecksForCategory(AdviseCategory.SECURITY).Count(c => c.ServerVersions.Contains(ServerType.SqlServer2019)), security.Checks.Count);
        // The housekeeping category is shown under a description that differs from its enum name.
        Assert.Equal("Operational Excellence", AdvisorCheck.GetCategoryDesc(AdviseCategory.HOUSEKEEPING));
    }
}

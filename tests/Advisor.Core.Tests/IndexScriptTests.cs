using Advisor.Core.Reporting;
using Advisor.Core.Runner;
using Alvavan.Shared.Estate.Resources;
using Xunit;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Tests;

public class IndexScriptTests
{
    private static AdviseReport Report(Estate estate) => new(estate.Instance, new AdviseJob(estate.Server, false), "r");

    [Fact]
    public void The_create_script_carries_keys_includes_filter_and_options()
    {
        var estate = new Estate();
        Index index = estate.AddIndex("IX_Orders_Date", Index.Types.NONCLUSTERED, ["OrderDate", "CustomerId"], "Total");
        index.HasFilter = true;
        index.FilterDefinition = "([Total]>(0))";
        index.FillFactor = 90;

        string sql = AdviseReportSqlHelper.GetCreateSql(index, estate.Table, Report(estate));

        Assert.Equal("USE [Sales];\r\nCREATE NONCLUSTERED INDEX [IX_Orders_Date] ON [dbo].[Orders] (\r\n\t[OrderDate],\r\n\t[CustomerId]\r\n)"
            + " INCLUDE (\r\n\t[Total]\r\n) WHERE ([Total]>(0))\r\n"
            + " WITH (PAD_INDEX = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, FILLFACTOR = 90, ONLINE = ON, IGNORE_DUP_KEY = OFF);", sql);
    }

    [Fact]
    public void A_primary_key_is_added_as_a_constraint_and_a_disabled_index_has_no_script()
    {
        var estate = new Estate("Standard Edition (64-bit)");
        Index key = estate.AddIndex("PK_Orders", Index.Types.CLUSTERED, ["OrderId"]);
        key.IsPrimaryKey = true;

        string sql = AdviseReportSqlHelper.GetCreateSql(key, estate.Table, Report(estate));

        Assert.StartsWith("USE [Sales];\r\nALTER TABLE [dbo].[Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED (", sql);
        Assert.DoesNotContain("ONLINE", sql);
        Assert.Equal("USE [Sales];\r\nALTER TABLE [dbo].[Orders] DROP CONSTRAINT [PK_Orders];", key.GetDropSql(estate.Table));
        Assert.True(Index.IsDropSql(key.GetDropSql(estate.Table)));
        Assert.False(Index.IsDropSql(sql));

        key.IsDisabled = true;
        Assert.Throws<Exception>(() => AdviseReportSqlHelper.GetCreateSql(key, estate.Table, Report(estate)));
        Assert.Throws<Exception>(() => AdviseReportSqlHelper.GetCreateSql(estate.AddIndex("h", Index.Types.HEAP, []), estate.Table, Report(estate)));
    }
}

/*
 * Tests the SQL text built for indexes and the expected index names under each naming policy, all
 * on the shared in-memory estate. The script tests compare exact strings. Their lines end in CRLF,
 * and key columns are tab-indented one per line.
 */
using System.Drawing;
using Advisor.Core.Check;
using Advisor.Core.Options;
using Advisor.Core.Reporting;
using Advisor.Core.Runner;
using Advisor.Core.SettingManager;
using Alvavan.Shared.Configuration;
using Xunit;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Tests;

public class IndexScriptTests
{
    /// <summary>
    /// Each call wraps the estate's instance in a fresh report with a job that has no category. The
    /// create script also takes this report.
    /// </summary>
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

        // USE the database; keys in the given order; the INCLUDE list; the filter after WHERE;
        // then WITH options, where FILLFACTOR = 90 comes from the index and ONLINE = ON appears on
        // this Enterprise estate.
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

        // A primary key is created through ALTER TABLE ... ADD CONSTRAINT and dropped through DROP
        // CONSTRAINT. On Standard Edition the script leaves ONLINE out entirely.
        Assert.StartsWith("USE [Sales];\r\nALTER TABLE [dbo].[Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED (", sql);
        Assert.DoesNotContain("ONLINE", sql);
        Assert.Equal("USE [Sales];\r\nALTER TABLE [dbo].[Orders] DROP CONSTRAINT [PK_Orders];", key.GetDropSql(estate.Table));
        // IsDropSql tells the drop text from the create text built above.
        Assert.True(Index.IsDropSql(key.GetDropSql(estate.Table)));
        Assert.False(Index.IsDropSql(sql));

        key.IsDisabled = true;
        // A disabled index and a heap both make GetCreateSql throw a plain Exception rather than
        // return text.
        Assert.Throws<Exception>(() => AdviseReportSqlHelper.GetCreateSql(key, estate.Table, Report(estate)));
        Assert.Throws<Exception>(() => AdviseReportSqlHelper.GetCreateSql(estate.AddIndex("h", Index.Types.HEAP, []), estate.Table, Report(estate)));
    }

    /// <summary>The profile settings the naming reads: the chosen policy and the custom script.</summary>
    private sealed class NamingProfile(string policy, string custom = "") : ISettingManager
    {
        /// <summary>
        /// Returns the policy for the key "AdviseIndexNameChecking2" and the custom script for
        /// every other key. GetDefaultFromSettings and SaveValueToSettings throw if called, and the
        /// other members return fixed values.
        /// </summary>
        public string GetProfileSetting(string setting) => setting == "AdviseIndexNameChecking2" ? policy : custom;
        public object GetDefaultFromSettings(IAdviseOptionParameter adviseOptionParameter) => throw new NotSupportedException();
        public void SaveValueToSettings(object value, string profileSetting) => throw new NotSupportedException();
        public HashSet<AdvisorCheck> FilterChecksRemoveDisabled(HashSet<AdvisorCheck> checks) => checks;
        public string GetApplicationSetting(string setting) => "";
        public void HandleSettingChange(EventHandler<SettingChangedArgs> settingChangedHandler) { }
        public bool IsDebug() => false;
    }

    [Fact]
    public void Expected_index_names_follow_the_chosen_naming_policy()
    {
        var estate = new Estate();
        Index index = estate.AddIndex("whatever", Index.Types.NONCLUSTERED, ["OrderDate", "CustomerId"], "Total");
        Index key = estate.AddIndex("pk", Index.Types.CLUSTERED, ["OrderId"]);
        key.IsPrimaryKey = true;

        // The generator is built with DEFAULT_2, but each call passes its own profile, and the
        // results follow that profile. DEFAULT_2 appends _INC_ plus the includes, DEFAULT_1 gives
        // only table and keys, a primary key gives PK_ plus the table, and the custom script gives
        // N_Orders.
        IndexNameGenerator generator = IndexNameGenerator.Instance(new NamingProfile(IndexNameGenerator.DEFAULT_2));
        Assert.Equal("IX_Orders_OrderDate_CustomerId_INC_Total", generator.GenerateExpectedName(index, new NamingProfile(IndexNameGenerator.DEFAULT_2)));
        Assert.Equal("IX_Orders_OrderDate_CustomerId", generator.GenerateExpectedName(index, new NamingProfile(IndexNameGenerator.DEFAULT_1)));
        Assert.Equal("PK_Orders", generator.GenerateExpectedName(key, new NamingProfile(IndexNameGenerator.DEFAULT_1)));
        Assert.Equal("N_Orders", generator.GenerateExpectedName(index, new NamingProfile(IndexNameGenerator.CUSTOM, "else \"N_\" + TableName")));

        var preview = new List<string>();
        // A script that does not parse sends "Parsing error:" as the first preview line.
        IndexNameGenerator.ValidateAndPreviewIndex("if then", (text, _) => preview.Add(text), new NamingProfile(IndexNameGenerator.DEFAULT_1));
        Assert.Equal("Parsing error:", preview[0]);
        preview.Clear();
        // Only the lines drawn in ForestGreen are kept, trimmed; the preview of default script 1
        // must name some index with a PK_ prefix.
        IndexNameGenerator.ValidateAndPreviewIndex(IndexNameGenerator.GetDefaultScript1(), (text, colour) => preview.Add(colour == Color.ForestGreen ? text.Trim() : ""), new NamingProfile(IndexNameGenerator.DEFAULT_1));
        Assert.Contains(preview, name => name.StartsWith("PK_"));
    }
}

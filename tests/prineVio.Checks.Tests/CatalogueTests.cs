/*
 * Tests catalogue pieces that the checks rely on. These are index naming settings read from tenant
 * JSON with their preview and validation, and the wrongly named index check driven by those
 * settings. They also include the check type registry with its change event and exports, and alert
 * types loaded from JSON and evaluated against input values. The registry test clears the shared
 * static registry before and after it runs and detaches its handler in finally.
 */
using System.Text.Json;
using Alvavan.Shared.Utility.IndexNaming;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Checks.Advanced;
using prineVio.Contracts;
using Xunit;

namespace prineVio.Checks.Tests;

public class CatalogueTests
{
    [Fact]
    public void TheIndexNamingPolicyNamesIndexesRefusesABadScriptAndDrivesTheWronglyNamedCheck()
    {
        // Null tenant JSON falls back to the IndexNameDefault1 policy.
        Assert.Equal("IndexNameDefault1", IndexNamingSettings.FromTenantSettingsJson(null).Policy);
        var second = IndexNamingSettings.FromTenantSettingsJson("""{"indexNaming":{"policy":"IndexNameDefault2"}}""");
        // Under IndexNameDefault2 the name is IX_, then the table and key columns, then _INC_ and
        // the included columns.
        Assert.Equal("IX_Orders_CustomerId_INC_Total", second.ProposedIndexName("Orders", ["CustomerId"], ["Total"]));
        // Writing the settings to tenant JSON and reading them back gives equal settings.
        Assert.Equal(second, IndexNamingSettings.FromTenantSettingsJson(second.ToTenantSettingsJson()));
        // The blank policy proposes no name at all.
        Assert.Null(IndexNamingSettings.FromTenantSettingsJson("""{"indexNaming":{"policy":"blank"}}""").ProposedIndexName("Orders", ["CustomerId"], []));
        // Loading throws for a policy name that is not recognised and for custom with no script.
        Assert.Throws<InvalidOperationException>(() => IndexNamingSettings.FromTenantSettingsJson("""{"indexNaming":{"policy":"IndexNameDefualt1"}}"""));
        Assert.Throws<InvalidOperationException>(() => IndexNamingSettings.FromTenantSettingsJson("""{"indexNaming":{"policy":"custom"}}"""));

        var bad = new IndexNamingSettings { Policy = "custom", CustomScript = "if IsPrimaryKey \"PK_\"" };
        // A script that does not parse is reported with its line number, and Build marks that
        // preview as not valid.
        Assert.StartsWith("The policy could not be read: Line 1:", IndexNamingPolicyPreview.Validate(bad));
        Assert.False(IndexNamingPolicyPreview.Build(bad).Valid);
        // The default settings produce a valid preview with a primary key sample named PK_Orders.
        ApiIndexNamingPreviewDto preview = IndexNamingPolicyPreview.Build(IndexNamingSettings.Default);
        Assert.True(preview.Valid);
        Assert.Contains(preview.Samples, s => s.Label == "Primary key" && s.Name == "PK_Orders");
        Assert.Null(IndexNamingPolicyPreview.Validate(new IndexNamingSettings { Policy = "custom", CustomScript = "else TableName + \"_<description>\"" }));

        // In the tree built with bad: true, index ix_orders on dbo.Orders is reported with its
        // expected name and an sp_rename script. The tree built with bad: false yields no finding.
        var finding = Assert.Single(AdvancedCheckTests.Findings(AdvancedCheckTests.Tree(bad: true), "db.mssql.wrongly_named_index"));
        Assert.Contains("Expected name: [IX_Orders_CustomerId]", finding.Findings);
        Assert.Contains("EXEC sp_rename N'[dbo].[Orders].[ix_orders]', N'IX_Orders_CustomerId', N'INDEX';", finding.Script);
        Assert.Empty(AdvancedCheckTests.Findings(AdvancedCheckTests.Tree(bad: false), "db.mssql.wrongly_named_index"));
        // A custom policy with the pattern ix_<description> accepts ix_orders, so the same tree
        // yields no finding when these settings are passed.
        var described = new IndexNamingSettings { Policy = "custom", CustomScript = "else \"ix_\" + \"<description>\"" }.ToTenantSettingsJson();
        Assert.Empty(AdvancedCheckTests.Findings(AdvancedCheckTests.Tree(bad: true), "db.mssql.wrongly_named_index", described));
        Assert.True(IndexNamingPolicy.NameComplies("ix_orders", "ix_<description>"));
    }

    [Fact]
    public void TheCheckTypeCatalogueRegistersFindsExportsAndSavesChecksThatReadBack()
    {
        // Clear empties the static registry, so the counts below see only what this test
        // registers.
        CheckTypeRegistry.Clear();
        int changes = 0;
        Action count = () => changes++;
        CheckTypeRegistry.UserDefinedChanged += count;
        try
        {
            // Only the user-defined registration raises UserDefinedChanged, so changes is 1 after
            // both calls. The user-defined type is given the id 1,000,000.
            CheckTypeRegistry.Register(new CheckType { CheckTypeId = 7, CheckTypeName = "db.mssql.db_auto_close", Category = "Configuration" });
            var mine = new CheckType
            {
                CheckTypeName = "db.mssql.my_check", IsUserDefined = true, RunMode = CheckRunMode.Connector,
                ReleaseState = RuleReleaseState.Beta, RequiredPrivileges = [new RequiredPrivilege { Scope = "server", AcceptedNames = ["VIEW SERVER STATE"] }],
            };
            CheckTypeRegistry.Register(mine);
            Assert.Equal(1_000_000, mine.CheckTypeId);
            Assert.Equal(1, changes);
            // Lookup by name ignores case. The db.mssql target resource type finds both types, and
            // the display category matches "Configuration" ignoring case.
            Assert.Same(mine, CheckTypeRegistry.GetByName("DB.MSSQL.MY_CHECK"));
            Assert.Equal(2, CheckTypeRegistry.GetByTargetResourceType("db.mssql").Count());
            Assert.Single(CheckTypeRegistry.GetByDisplayCategory("configuration"));

            string file = Path.Combine(Path.GetTempPath(), $"checks-{Guid.NewGuid():N}.json");
            // Only user-defined checks go into the saved file, so a single type reads back from
            // it, while ExportToJson lists both.
            CheckTypeRegistry.SaveUserChecksToFile(file);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            CheckType back = Assert.Single(JsonSerializer.Deserialize<CheckTypesExportModel>(File.ReadAllText(file), options)!.CheckTypes);
            File.Delete(file);
            Assert.Equal((mine.CheckTypeName, CheckRunMode.Connector, RuleReleaseState.Beta), (back.CheckTypeName, back.RunMode, back.ReleaseState));
            Assert.Equal("VIEW SERVER STATE", back.RequiredPrivileges![0].AcceptedNames[0]);
            Assert.Equal(2, JsonDocument.Parse(CheckTypeRegistry.ExportToJson()).RootElement.GetProperty("checkTypes").GetArrayLength());

            // Removing by name raises the change event a second time, and removing an id that is
            // not registered returns false.
            Assert.True(CheckTypeRegistry.Remove("db.mssql.my_check"));
            Assert.Equal(2, changes);
            Assert.False(CheckTypeRegistry.Remove(12345));
        }
        finally
        {
            CheckTypeRegistry.UserDefinedChanged -= count;
            CheckTypeRegistry.Clear();
        }
    }

    [Fact]
    public void AlertTypesLoadFromJsonAndFireOnTheirInputs()
    {
        // Three alert types load. The invalid JSON loaded next leaves the count at 3.
        AlertTypeRegistry.LoadFromJson("""
            {"alertTypes": [
              {"alertTypeId": 1, "alertTypeName": "HighCpu", "isActive": true, "inputTypeName": "host.cpu_percent", "operator": ">=", "threshold": 90},
              {"alertTypeId": 2, "alertTypeName": "Max CPU Usage", "isActive": false, "inputTypeName": "host.cpu_percent", "operator": ">", "threshold": 1},
              {"alertTypeId": 3, "alertTypeName": "Agent Down", "isActive": true, "inputTypeName": "db.mssql.agent_running", "operator": "==", "threshold": 0}]}
            """);
        AlertTypeRegistry.LoadFromJson("not json");
        Assert.Equal(3, AlertTypeRegistry.Count);
        Assert.Equal("Agent Down", AlertTypeRegistry.GetById(3)!.AlertTypeName);

        // Names are taken from dot access and from bracket access with single or double quotes, in
        // order of appearance. Oracle is included even though no alert type has that name.
        var names = AlertEvaluator.ExtractReferencedNames(["alert.HighCpu && alert['Max CPU Usage']", "!alert.Agent_Down || alert[\"Agent Down\"] || alert.Oracle"]);
        Assert.Equal(["HighCpu", "Max CPU Usage", "Agent_Down", "Agent Down", "Oracle"], names);
        var values = new Dictionary<string, string?> { ["host.cpu_percent"] = "95.5", ["db.mssql.agent_running"] = "false" };
        // 95.5 >= 90 fires HighCpu. Max CPU Usage is inactive and stays false even though 95.5 >
        // 1. An agent_running of "false" compared == 0 fires Agent Down, and Oracle, which has no
        // type, is false.
        Dictionary<string, bool> fired = AlertEvaluator.EvaluateReferenced(names, name => values.GetValueOrDefault(name));
        Assert.True(fired["HighCpu"]);
        Assert.False(fired["Max CPU Usage"]);
        Assert.True(fired["Agent Down"]);
        Assert.False(fired["Oracle"]);
        // A value that is not a number keeps HighCpu from firing. Any comparison with NaN, even
        // !=, is false.
        values["host.cpu_percent"] = "n/a";
        Assert.False(AlertEvaluator.EvaluateReferenced(names, name => values.GetValueOrDefault(name))["HighCpu"]);
        Assert.False(AlertEvaluator.Compare(double.NaN, "!=", 1));
    }
}

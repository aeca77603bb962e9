/*
 * Tests the type usage board built from a reference-data bundle, and maintenance windows read from
 * resource attributes. The bundle JSON is split into sections, which TypeUsageBundleMapper turns
 * into types, scripts, checks, alerts and resource type names. TypeUsageIndex.Build combines these
 * into one row per type with its usage, declaration verdict and counts. The second test resolves a
 * window up the resource tree, checks when it is open, and shows how it lowers a grade by one
 * severity level.
 */
using System.Text.Json;
using Checks.Example;
using prineVio.Checks.Advanced;
using prineVio.Checks.Usage;
using prineVio.Contracts;
using prineVio.Contracts.Setup;
using prineVio.Maintenance;
using Xunit;

namespace prineVio.Checks.Tests;

public class UsageAndMaintenanceTests
{
    /// <summary>
    /// Each type is set up for one case. max_server_memory_mb is mapped, collected by a script, and
    /// read and declared by mem_check. edition is a system type that edition_check reads without
    /// declaring it. old_flag opts out of compare and is collected but used nowhere. cpu_busy is
    /// collected metric-only, and cpu_idle is inactive and used only by an alert.
    /// </summary>
    private const string Bundle = """
        { "resourceTypes": [ { "resourceTypeId": 1, "resourceTypeName": "db.mssql" }, { "resourceTypeId": 2, "resourceTypeName": "db.mssql.database" } ],
          "attributeTypes": [
            { "attributeTypeId": 40020, "attributeTypeName": "db.mssql.max_server_memory_mb" },
            { "attributeTypeId": 40030, "attributeTypeName": "db.mssql.database.old_flag", "compareRule": "Ignore" },
            { "attributeTypeId": 40040, "attributeTypeName": "db.mssql.edition", "isSystem": true } ],
          "metricTypes": [ { "metricTypeId": 7, "metricTypeName": "db.mssql.cpu_busy" }, { "metricTypeId": 8, "metricTypeName": "db.mssql.cpu_idle", "isActive": false } ],
          "attributeTypeMappings": [ { "attributeTypeId": 40020, "resourceTypeId": 1 }, { "attributeTypeId": 40030, "resourceTypeId": 1 } ],
          "metricTypeMappings": [ { "metricTypeId": 7, "resourceTypeId": 1, "mappingTypeId": 0 } ],
          "connectorScripts": [ { "connectorScriptId": 5, "scriptId": "mssql.config",
            "resultMapping": { "attributes": [ { "attributeTypeId": 40030, "column": "flag" }, { "attributeTypeId": 40020, "column": "mem" }, { "metricTypeId": 7, "metricOnly": true, "column": "busy" } ] } } ],
          "checkTypes": [ { "checkTypeId": 1, "checkTypeName": "mem_check", "celExpressions": { "active": "attr.db.mssql.max_server_memory_mb > 1000.0" },
                            "inputAttributeTypeNames": [ "db.mssql.max_server_memory_mb" ] },
                          { "checkTypeId": 2, "checkTypeName": "edition_check", "celExpressions": { "active": "attr.db.mssql.edition == 'x'" } } ],
          "alertTypes": [ { "alertTypeId": 3, "alertTypeName": "Idle", "inputTypeName": "db.mssql.cpu_idle", "inputMetricTypeId": 8 } ] }
        """;

    [Fact]
    public void TheTypeUsageBoardClassifiesEachTypeFromTheBundle()
    {
        JsonElement root = JsonDocument.Parse(Bundle).RootElement;
        IEnumerable<JsonElement> Section(string name) => root.GetProperty(name).EnumerateArray();
        IReadOnlyList<TypeCatalogueEntry> types = TypeUsageBundleMapper.MapTypes(Section("attributeTypes"), Section("metricTypes"),
            Section("attributeTypeMappings"), Section("metricTypeMappings"), Section("resourceTypes"));
        // Retired names still present in the catalogue are dropped. Only db.mssql.gone is kept, as
        // an inactive entry with its given id 99.
        IReadOnlyList<TypeCatalogueEntry> retired = TypeUsageBundleMapper.MapRetiredEntries(types,
            [(TypeUsageKind.Attribute, [new RetiredReferenceName("db.mssql.edition", 1), new RetiredReferenceName("db.mssql.gone", 99)])]);
        Assert.Equal(("db.mssql.gone", 99, false), (Assert.Single(retired).TypeName, retired[0].TypeId, retired[0].IsActive));

        IReadOnlyList<TypeUsageRow> rows = TypeUsageIndex.Build(types, TypeUsageBundleMapper.MapScripts(Section("connectorScripts")),
            TypeUsageBundleMapper.MapChecks(Section("checkTypes")), TypeUsageBundleMapper.MapAlerts(Section("alertTypes")),
            TypeUsageBundleMapper.MapResourceTypeNames(Section("resourceTypes")),
            new Dictionary<string, string>(), new Dictionary<string, string>());
        TypeUsageRow Row(string name) => rows.Single(r => r.TypeName == name);

        TypeUsageRow memory = Row("db.mssql.max_server_memory_mb");
        Assert.Equal((TypeUsage.InUse, DeclarationVerdict.Agrees, 1, 1), (memory.Usage, memory.Verdict, memory.RequiredCheckCount, memory.CollectingScriptCount));
        TypeUsageRow edition = Row("db.mssql.edition");
        // edition_check reads edition in its expression but does not list it as an input. The
        // verdict is therefore ReadButNotDeclared, and that check is named as disagreeing.
        Assert.Equal((TypeUsage.Platform, DeclarationVerdict.ReadButNotDeclared), (edition.Usage, edition.Verdict));
        Assert.Equal(["edition_check"], edition.DisagreeingCheckNames);
        TypeUsageRow oldFlag = Row("db.mssql.database.old_flag");
        // old_flag's name places it under db.mssql.database while its mapping is to db.mssql, so
        // its name does not match the hierarchy.
        Assert.Equal((TypeUsage.NotInUse, true, true, false), (oldFlag.Usage, oldFlag.OptedOutOfCompare, oldFlag.IsCollectedButUnused, oldFlag.NameMatchesHierarchy));
        Assert.Equal((TypeUsage.InUse, 1), (Row("db.mssql.cpu_idle").Usage, Row("db.mssql.cpu_idle").AlertTypeCount));
        // cpu_busy is collected only as a metric, and its evidence is comparison, so it is not
        // counted as collected but unused.
        Assert.Equal(["comparison"], Row("db.mssql.cpu_busy").UsageEvidence);
        Assert.False(Row("db.mssql.cpu_busy").IsCollectedButUnused);

        string[] all = ["db.mssql", "db.mssql.database"];
        // A name whose prefix is one of its mapped resource types matches. With only db.mssql
        // mapped, the suggestion swaps the prefix for db.mssql. A name with no known type prefix
        // gives null for Matches.
        Assert.Equal(new HierarchyNameResult(true, null, null), HierarchyName.Compare("db.mssql.database.size", ["db.mssql.database"], all));
        Assert.Equal("db.mssql.size", HierarchyName.Compare("db.mssql.database.size", ["db.mssql"], all).SuggestedName);
        Assert.Null(HierarchyName.Compare("size", ["db.mssql"], all).Matches);
    }

    [Fact]
    public void AMaintenanceWindowResolvesUpTheTreeOpensOnItsDaysAndLowersTheGrade()
    {
        // The server gets window attributes that span midnight. The index group's own start is the
        // text "bad".
        JsonResourceNode server = AdvancedCheckTests.Tree(bad: true, serverExtra: """
            , "db.mssql.maintenance.window_days": "sat,sun", "db.mssql.maintenance.window_start": "22:00",
              "db.mssql.maintenance.window_end": "02:00", "db.mssql.maintenance.window_timezone": "Europe/London",
              "db.mssql.maintenance.index.window_start": "bad", "db.mssql.maintenance.index.window_end": "03:00"
            """);
        // Resolving from the database child finds the window that is set on its server parent.
        IResourceNode database = server.Children[1];
        MaintenanceWindow window = MaintenanceWindowResolver.Resolve(database)!;
        Assert.Equal("Saturday, Sunday, 22:00–02:00 Europe/London", window.Describe());
        // The index group's start is not a valid time, so resolving with group "index" describes
        // the same window as the general one.
        Assert.Equal(window.Describe(), MaintenanceWindowResolver.Resolve(database, group: "index")!.Describe());
        JsonResourceNode alone = JsonResourceNode.Parse("""{ "id": 9, "name": "SQL02", "type": "db.mssql" }""");
        // A server with no window attributes gets the passed fallback object back, the very same
        // instance.
        Assert.Same(MaintenanceWindow.ConservativeDefault, MaintenanceWindowResolver.Resolve(alone, MaintenanceWindow.ConservativeDefault));
        // 25:00 is not a valid time, so parsing yields null.
        Assert.Null(MaintenanceWindow.TryParse("daily", "25:00", "03:00", null));

        var saturdayNight = new DateTimeOffset(2026, 7, 4, 21, 30, 0, TimeSpan.Zero); // 22:30 in London (summer time)
        var mondayNight = new DateTimeOffset(2026, 7, 6, 21, 30, 0, TimeSpan.Zero);
        // The window runs 22:00 to 02:00 on Saturday and Sunday. 22:30 London time on the Saturday
        // falls inside it, and the same time on Monday does not.
        Assert.True(window.IsOpen(saturdayNight));
        Assert.False(window.IsOpen(mondayNight));
        // Inside the window a grade of 20 drops to 16 and the open window is returned. Outside it
        // the grade is unchanged and no window is returned.
        var (grade, open) = MaintenanceWindowGrading.Adjust(database, 20, saturdayNight);
        Assert.Equal((16d, window.Describe()), (grade, open?.Describe()));
        Assert.Equal((20d, (MaintenanceWindow?)null), MaintenanceWindowGrading.Adjust(database, 20, mondayNight));
        Assert.StartsWith("Severity reduced by one level because the maintenance window (Saturday", MaintenanceWindowGrading.Explain(window));
        // Shift(8, 1, 12) gives 12, and Shift(0, 1) leaves a zero grade at 0.
        Assert.Equal((12d, 0d), (SeverityLevels.Shift(8, 1, 12), SeverityLevels.Shift(0, 1)));
    }
}

/*
 * Tests the advanced SQL Server checks and their helpers on a small JSON resource tree that Tree
 * builds: a server holding tempdb and Sales, where Sales holds Orders and Orders holds one index.
 * Every value in the tree is either bad or healthy throughout. Findings runs one registered check
 * on every node, passes the root as the server each time, and keeps the results with severity
 * above zero. The first test covers registry lookup, and checks that four checks fire once on the
 * bad tree with the expected path and script and never on the healthy tree. The second feeds the
 * bad tree, with backup and workload attributes added, through the remediation, capability,
 * maintenance, backup, workload and threshold helpers.
 */
using Checks.Example;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;
using prineVio.Checks.Advanced;
using Xunit;

namespace prineVio.Checks.Tests;

public class AdvancedCheckTests
{
    /// <summary>A server with tempdb and one database holding a table with one index, bad or healthy throughout.</summary>
    internal static JsonResourceNode Tree(bool bad, string serverExtra = "", string databaseExtra = "") => JsonResourceNode.Parse($$"""
        { "id": 1, "name": "SQL01", "type": "db.mssql",
          "attributes": { "db.mssql.product_version": "16.0.1000.6", "db.mssql.edition": "Enterprise Edition", "host.cpu_count": 8,
                          "db.mssql.xp_cmdshell": {{(bad ? 1 : 0)}} {{serverExtra}} },
          "children": [
            { "id": 10, "name": "tempdb", "type": "db.mssql.database",
              "attributes": { "db.mssql.database.recovery_model_desc": "{{(bad ? "FULL" : "SIMPLE")}}" } },
            { "id": 20, "name": "Sales", "type": "db.mssql.database",
              "attributes": { "db.mssql.database.is_auto_shrink_on": {{(bad ? "true" : "false")}} {{databaseExtra}} },
              "children": [
                { "id": 30, "name": "Orders", "type": "db.mssql.database.table",
                  "attributes": { "db.mssql.database.table.schema_name": "dbo" },
                  "children": [
                    { "id": 31, "name": "{{(bad ? "ix_orders" : "IX_Orders_CustomerId")}}", "type": "db.mssql.database.table.index",
                      "attributes": { "db.mssql.database.table.index.type_id": 2, "db.mssql.database.table.index.key_columns": "CustomerId" },
                      "metrics": { "db.mssql.database.table.index.fragmentation": {{(bad ? 85 : 2)}},
                                   "db.mssql.database.table.index.page_count": 5000 } } ] } ] } ] }
        """);

    /// <summary>The findings (severity above 0) a check gives on every node of the tree, the root as server.</summary>
    internal static List<CheckResult> Findings(JsonResourceNode server, string checkTypeName, string? tenantSettingsJson = null)
    {
        // An unknown name yields null here, so the later check.Run call throws rather than
        // returning no findings.
        IAdvancedCheck check = AdvancedCheckRegistry.GetByCheckTypeName(checkTypeName)!;
        var checkType = new CheckType { CheckTypeName = checkTypeName, TenantSettingsJson = tenantSettingsJson };
        // The root travels with every node, so a check on a database or index node can still reach
        // the server-level attributes.
        return server.SelfAndDescendants().SelectMany(node => check.Run(checkType, server, node)).Where(r => r.Severity > 0).ToList();
    }

    [Fact]
    public void TheRegistryFindsEachCheckAndTheChecksFireWithTheirScriptsOnlyOnBadInput()
    {
        // This pins the registry's size, so adding or removing a check means changing this number.
        Assert.Equal(98, AdvancedCheckRegistry.All.Count);
        // Lookup ignores case: both spellings return the same instance.
        Assert.Same(AdvancedCheckRegistry.GetByCheckTypeName("db.mssql.db_auto_shrink"), AdvancedCheckRegistry.GetByCheckTypeName("DB.MSSQL.DB_Auto_Shrink"));
        Assert.Null(AdvancedCheckRegistry.GetByCheckTypeName("db.mssql.no_such_check"));

        var expected = new Dictionary<string, (string Path, string Script)>
        {
            // Paths are node names joined by slashes from the root down. The script is matched as
            // a substring, so surrounding text is allowed.
            ["db.mssql.index_fragmented"] = ("SQL01/Sales/Orders/ix_orders", "ALTER INDEX [ix_orders] ON [dbo].[Orders] REBUILD"),
            ["db.mssql.db_auto_shrink"] = ("SQL01/Sales", "ALTER DATABASE [Sales] SET AUTO_SHRINK OFF"),
            ["db.mssql.xp_cmdshell_enabled"] = ("SQL01", "@configname = N'xp_cmdshell', @configvalue = N'0'"),
            ["db.mssql.tempdb_recovery_model"] = ("SQL01", "ALTER DATABASE [tempdb] SET RECOVERY SIMPLE;"),
        };
        // In the bad tree xp_cmdshell is 1, tempdb is FULL, auto-shrink is true and the index is
        // 85% fragmented; in the healthy tree none of these hold.
        JsonResourceNode bad = Tree(bad: true), healthy = Tree(bad: false);
        foreach (var (name, (path, script)) in expected)
        {
            // Exactly one finding across the whole tree, so a check that also fired on a parent or
            // child node would fail here.
            CheckResult finding = Assert.Single(Findings(bad, name));
            Assert.Equal(path, finding.ObjectIdentifier);
            Assert.Contains(script, finding.Script);
            Assert.Empty(Findings(healthy, name));
        }
    }

    [Fact]
    public void TheRemediationAndOptionBuildersFollowTheServerAndTheNode()
    {
        // The server says olap and Sales overrides it with mixed, while the backup destination is
        // set only on the server.
        JsonResourceNode server = Tree(bad: true,
            serverExtra: """, "db.mssql.maintenance.backup.destination": "/var/backups/", "db.mssql.maintenance.backup.destination_type": "disk", "db.mssql.workload_profile": "olap" """,
            databaseExtra: """, "db.mssql.workload_profile": "mixed" """);
        // Children[1] is Sales because tempdb comes first; the index is Sales, then Orders, then
        // its only index.
        IResourceNode database = server.Children[1], index = database.Children[0].Children[0];

        Assert.Equal("Sales", AdvancedSqlContext.GetDatabaseName(index));
        Assert.Contains("DROP INDEX [ix_orders] ON [dbo].[Orders]", AdvancedSqlContext.DropIndex(index));

        SqlServerCapabilities enterprise = SqlServerCapabilities.For(server);
        Assert.True(enterprise.OnlineIndexRebuild.Supported);
        // Only the edition differs from the tree above, and Standard loses online rebuild.
        Assert.False(SqlServerCapabilities.For(Tree(bad: true, serverExtra: """, "db.mssql.edition": "Standard Edition" """)).OnlineIndexRebuild.Supported);
        Assert.Contains("ONLINE = ON", AdvancedSqlContext.RebuildIndex(index, IndexOptionBuilder.ForRebuild(index, enterprise)));
        // A single-partition rebuild writes no FILLFACTOR or PAD_INDEX, and its explanation does not claim them.
        var partitioned = IndexOptionBuilder.ForRebuild(index, enterprise) with { PartitionNumber = 3, FillFactor = 80, PadIndex = true };
        // The pattern groups as Applied && (FILLFACTOR or PAD_INDEX), so no applied entry may name
        // either option.
        Assert.DoesNotContain(IndexRebuildExplainer.Explain(index, enterprise, partitioned), e => e.Applied && e.Option is "FILLFACTOR" or "PAD_INDEX");

        // Here 85% over 5000 pages rebuilds, and 40% reorganises; with no figures nothing is done,
        // and a disabled index is skipped even at 60%.
        Assert.Equal(IndexAction.Rebuild, IndexMaintenanceDecision.Decide(85, 5000).Action);
        Assert.Equal(IndexAction.Reorganize, IndexMaintenanceDecision.Decide(40, 5000).Action);
        Assert.Equal(IndexAction.None, IndexMaintenanceDecision.Decide(null, null).Action);
        Assert.Equal(IndexAction.Skip, IndexMaintenanceDecision.Decide(60, 5000, isDisabled: true).Action);

        Assert.True(CheckdbOptionBuilder.ForRoutineCheck(enterprise, 500, false).PhysicalOnly);
        CheckdbOptions routine = CheckdbOptionBuilder.ForRoutineCheck(enterprise, 50, false);
        Assert.True(routine.DataPurity && !routine.PhysicalOnly);
        Assert.Contains("EXTENDED_LOGICAL_CHECKS", CheckdbOptionBuilder.ForDeepCheck(enterprise).ToWithClause());

        // Sales has no destination of its own, so the disk path set on the server is the one
        // found.
        BackupDestinationResolution backup = BackupDestinationResolver.Resolve(database);
        Assert.True(backup.IsUsable);
        Assert.Equal(BackupDestinationKind.Disk, backup.Kind);
        // A destination holding a quote and a semicolon is classed Unsafe.
        Assert.Equal(BackupDestinationProblem.Unsafe, BackupDestinationResolver.Classify("x'; DROP", "disk").Problem);

        // The index takes mixed from its database, the nearest ancestor, while the server keeps
        // olap.
        Assert.Equal(WorkloadProfile.Mixed, WorkloadProfileResolver.Resolve(index));
        Assert.Equal(WorkloadProfile.Olap, WorkloadProfileResolver.Resolve(server));
        var catalogue = new CheckThresholds { Warning = 10, Critical = 20, ByProfile = new() { ["mixed"] = new ProfileThresholds { Warning = 30 } } };
        CheckThresholds resolved = CheckThresholdResolver.Resolve(catalogue, null, 25, index)!;
        // Warning 30 is the mixed profile's override of the catalogue's 10, and Critical 25 is the
        // argument replacing the catalogue's 20.
        Assert.Equal((30d, 25d), (resolved.Warning, resolved.Critical));

        StatisticsUpdateTreatment treatment = StatisticsTreatmentResolver.Resolve(server, index, rows: 1_000_000, modifications: 10);
        // Only the presence of a reason is checked, not which treatment was chosen.
        Assert.False(string.IsNullOrEmpty(treatment.Reason));
    }
}

/*
 * Runs connector scripts against a real Postgres database and checks how their result columns
 * become attributes, metrics and per-script run records. ResultMappingParser turns the wire JSON
 * for a mapping into lookups, and ScriptRunStore carries results between two executions so that a
 * column seen null twice is reported as a permission gap. UploadBatchSplitter is tested without a
 * database on small rows: it orders parents before children, caps each part's row count and
 * quarantines rows that are too large.
 */
using prineVio.Collector.Core;
using prineVio.Collector.Core.Models;
using prineVio.Collector.Core.Sync;
using prineVio.Contracts;
using Xunit;

namespace prineVio.Collector.Tests;

public class ExecutionTests
{
    /// <summary>
    /// Builds an active postgres script that runs on cadence at instance level for db.postgres,
    /// with the given columns mapped.
    /// </summary>
    private static ConnectorScript Script(string id, string sql, params AttributeMapping[] attributes) => new()
    {
        ScriptId = id, ConnectorTypeName = "postgres", IsActive = true, RunsOnCadence = true,
        TargetResourceType = "db.postgres", Script = sql,
        ResultMapping = new ScriptResultMapping { ResourceLevel = "instance", Attributes = [.. attributes] },
    };

    [Fact]
    public async Task Scripts_map_columns_to_attributes_and_metrics_and_a_failing_script_becomes_a_failed_run()
    {
        var target = new DatabaseTarget { Name = "collector-exec-pg", Type = "postgres", ConnectionString = TestEnv.Postgres };
        ConnectorScript[] scripts =
        [
            Script("exec.ok", "SELECT 'on' AS flag, 42 AS answer, 7 AS only_metric",
                new AttributeMapping { Column = "flag", AttributePath = "db.postgres.flag", AttributeTypeId = 1 },
                new AttributeMapping { Column = "answer", AttributePath = "db.postgres.answer", AttributeTypeId = 2, MetricTypeId = 20 },
                new AttributeMapping { Column = "only_metric", AttributePath = "db.postgres.only_metric", MetricTypeId = 21, MetricOnly = true }),
            Script("exec.broken", "SELECT x FROM collector_exec_no_such_table",
                new AttributeMapping { Column = "x", AttributePath = "db.postgres.x", AttributeTypeId = 3 }),
            Script("exec.other-engine", "SELECT 1 AS one") is var other ? Mssql(other) : null!,
        ];

        var payload = await new ConnectorScriptExecutor(TestEnv.Log<ConnectorScriptExecutor>()).ExecuteAsync(target, scripts);

        Assert.Equal("on", payload.Attributes.Single(a => a.Key == "db.postgres.flag").Value);
        Assert.Equal("42", payload.Attributes.Single(a => a.Key == "db.postgres.answer").Value);
        Assert.DoesNotContain(payload.Attributes, a => a.Key == "db.postgres.only_metric");
        // Exactly two metrics are expected, answer at 42 and only_metric at 7. Sorting makes the
        // check independent of the order the executor produces them in.
        Assert.Equal([42d, 7d], payload.Metrics.OrderByDescending(m => m.Value).Select(m => m.Value));
        // A SQL error does not throw out of ExecuteAsync; it comes back as a failed run that
        // carries the database's message.
        var broken = payload.ScriptRuns.Single(r => r.ScriptId == "exec.broken");
        Assert.True(broken.Failed);
        Assert.Contains("collector_exec_no_such_table", broken.ErrorMessage);
        Assert.False(payload.ScriptRuns.Single(r => r.ScriptId == "exec.ok").Failed);
        // The mssql script leaves no run record at all, not even a failed one.
        Assert.DoesNotContain(payload.ScriptRuns, r => r.ScriptId == "exec.other-engine");
    }

    private static ConnectorScript Mssql(ConnectorScript script)
    {
        script.ConnectorTypeName = "mssql";
        return script;
    }

    [Fact]
    public void Result_mapping_wire_json_parses_and_unreadable_json_maps_nothing()
    {
        var parsed = ResultMappingParser.Parse("""
            { "resourceLevel": "database",
              "attributes": [ { "column": "size", "attributePath": "db.x.size", "attributeTypeId": 5, "metricTypeId": 6 } ],
              "resourceIdentifier": { "column": "name", "navigationPath": [ { "fixedName": "Databases", "resourceType": "db.x.group" } ] } }
            """);
        // The "database" resource level means the mapping is not instance-level, and the
        // identifier column and navigation path come from resourceIdentifier.
        Assert.False(parsed.IsInstanceLevel);
        Assert.Equal("name", parsed.IdentifierColumn);
        // Looking up "SIZE" and "size" reaches the same mapping, so attribute lookup ignores case.
        Assert.Equal((5, 6), (parsed.Attributes["SIZE"].AttributeTypeId, parsed.Attributes["size"].MetricTypeId));
        Assert.Equal("Databases", parsed.NavigationPath.Single().FixedName);

        // Unreadable JSON does not throw: it yields an instance-level mapping with no attributes.
        var broken = ResultMappingParser.Parse("{ not json");
        Assert.True(broken.IsInstanceLevel);
        Assert.Empty(broken.Attributes);
    }

    [Fact]
    public async Task A_column_null_on_every_row_is_a_permission_gap_once_confirmed_on_a_second_cycle()
    {
        var target = new DatabaseTarget { Name = "collector-nulls-pg", Type = "postgres", ConnectionString = TestEnv.Postgres };
        // hidden is null on every row while shown has a value, so only hidden can count as a gap.
        var script = Script("exec.nulls", "SELECT NULL::text AS hidden, 1 AS shown",
            new AttributeMapping { Column = "hidden", AttributePath = "db.postgres.hidden", AttributeTypeId = 1 },
            new AttributeMapping { Column = "shown", AttributePath = "db.postgres.shown", AttributeTypeId = 2 });
        // The 1100 ms wait below outlasts this one-second declared interval between the two
        // executions.
        script.DeclaredIntervalSeconds = 1;
        var store = new Core.Cache.ScriptRunStore(Path.Combine(TestEnv.TempDir(), "c.db"), TestEnv.Log<Core.Cache.ScriptRunStore>());
        var executor = new ConnectorScriptExecutor(TestEnv.Log<ConnectorScriptExecutor>());

        var first = await executor.ExecuteAsync(target, [script], scriptRunStore: store);
        await Task.Delay(1100);
        var second = await executor.ExecuteAsync(target, [script], scriptRunStore: store);

        // A single all-null cycle is not enough, and only the second execution, sharing the same
        // store, reports the gap.
        Assert.Null(first.PermissionGapSummary);
        Assert.StartsWith("1 script(s) skipped", second.PermissionGapSummary);
        Assert.Contains("SELECT permission on the collected object", second.PermissionGapSummary);
    }

    [Fact]
    public void Upload_batches_split_at_their_bounds_parents_first_and_oversized_rows_quarantined()
    {
        // The list is given out of order, with the child srv/db (row 2) before its parent srv (row
        // 1). srv/huge has a 5000-character name, above the 4000-byte quarantine bound.
        var resources = new List<(long, Resource)>
        {
            (2, new Resource { ExternalId = "srv/db", Name = "db", Type = "db.x.database", ParentExternalId = "srv" }),
            (1, new Resource { ExternalId = "srv", Name = "srv", Type = "db.x" }),
            (3, new Resource { ExternalId = "srv/huge", Name = new string('h', 5000), Type = "db.x.database", ParentExternalId = "srv" }),
        };
        // Attribute rows 10 to 14 belong to srv/db and row 15 to srv/huge.
        var attributes = Enumerable.Range(0, 6)
            .Select(i => ((long)(10 + i), new ResourceAttribute { ResourceExternalId = i < 5 ? "srv/db" : "srv/huge", Key = "k" + i, Value = "v" }))
            .ToList();

        var split = UploadBatchSplitter.Split(resources, attributes, [], [], [], budgetBytes: 2000, quarantineBytes: 4000, maxRowsPerPart: 4);

        Assert.All(split.Parts, p => Assert.InRange(p.Resources.Count + p.Attributes.Count, 1, 4));
        // Resources come out parent first, as rows 1 then 2, and the huge resource is not among
        // them.
        Assert.Equal([1L, 2L], split.Parts.SelectMany(p => p.Resources).Select(r => r.RowId));
        Assert.Equal(5, split.Parts.Sum(p => p.Attributes.Count));
        // Row 3 is quarantined for its size and row 15 along with it as an attribute of that
        // resource, which leaves the five srv/db attributes counted above to upload. Seven
        // uploaded rows under a cap of four need at least two parts.
        Assert.Equal([3L, 15L], split.Quarantined.Select(q => q.RowId).Order());
    }
}

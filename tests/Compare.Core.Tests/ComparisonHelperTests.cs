/*
 * Tests how captured query results from several servers are lined up into comparison rows and how
 * differing cells are flagged. Snapshot stores each server's DataTable as the single query of the
 * job's first comparison. Compare parses the snapshot into rows with ParseComparisonData, then
 * places and checks each row's cells against the servers in snapshot order with
 * CompareAndSortCells. A row is found by its key in ObjectDesc and its column in PropertyDesc.
 */
using System.Data;
using System.Text.Json;
using Alvavan.Shared.Estate.Resources;
using Compare.Core.Helpers;
using Compare.Core.Models;
using Xunit;

namespace Compare.Core.Tests;

public class ComparisonHelperTests
{
    private static ComparisonSnapshot Snapshot(ComparisonJob job, params (string Server, DataTable Rows)[] servers)
    {
        var snapshot = new ComparisonSnapshot(job);
        foreach (var (name, rows) in servers)
        {
            // The display name is the upper-cased name and the host is name + ".local". The last
            // argument is false for every server built here.
            var server = new ComparisonSnapshotServer(name, name.ToUpperInvariant(), name + ".local", false);
            var query = new ComparisonSnapshotQuery(job.Comparisons[0].Name, job.Comparisons[0].Guid);
            // Every server gets the same comparison name and Guid, so its rows are matched with
            // the other servers' rows.
            query.PopulateFromDataTable(rows);
            server.AddQuery(query);
            snapshot.AddServer(server);
        }
        return snapshot;
    }

    private static DataTable Settings(params (string Name, object? Value, int Limit)[] rows)
    {
        var table = new DataTable();
        table.Columns.Add("name", typeof(string));
        table.Columns.Add("value", typeof(int));
        table.Columns.Add("limit", typeof(int));
        foreach (var (name, value, limit) in rows)
            table.Rows.Add(name, value ?? DBNull.Value, limit);
        return table;
    }

    private static List<ComparisonResultRow> Compare(ComparisonSnapshot snapshot)
    {
        // The order of the wrappers fixes the index of each server's cell in every result row.
        List<ComparisonSnapshotServerWrapper> columns = snapshot.Servers.Select(s => new ComparisonSnapshotServerWrapper(s, snapshot)).ToList();
        return ComparisonHelper.ParseComparisonData([snapshot]).Select(r => r.CompareAndSortCells(columns)).ToList();
    }

    [Fact]
    public void Rows_are_lined_up_by_key_and_differing_cells_are_flagged_by_their_rule()
    {
        // name is the key that matches rows across servers. limit has a less-than rule with the
        // single parameter 100, and its rationale is shown as the cell tooltip.
        var comparison = new Comparison
        {
            Guid = Guid.NewGuid(),
            Name = "Server settings",
            Query = "SELECT name, value, limit FROM settings",
            ColumnRules =
            [
                new ComparisonColumnRule { ColumnName = "name", Rule = ColumnRuleType.PrimaryKey },
                new ComparisonColumnRule { ColumnName = "limit", Rule = ColumnRuleType.LessThanValue, Parameters = ["100"], Rationale = "Keep it small" },
            ],
        };
        var job = new ComparisonJob { Comparisons = [comparison] };
        // prod and test differ in the case of the maxdop key, in fill factor (90 against 80) and
        // in its limit (500 against 10). One row exists only on prod.
        ComparisonSnapshot snapshot = Snapshot(job,
            ("prod", Settings(("maxdop", 8, 10), ("fill factor", 90, 500), ("only on prod", 1, 1))),
            ("test", Settings(("MAXDOP", 8, 10), ("fill factor", 80, 10))));

        List<ComparisonResultRow> rows = Compare(snapshot);

        ComparisonResultRow Row(string key, string column) => rows.Single(r => r.ObjectDesc == key && r.PropertyDesc == column);
        // Keys match ignoring case; equal values are not flagged.
        Assert.False(Row("maxdop", "value").HasDifference());
        Assert.False(Row("maxdop", "limit").HasDifference());
        // A different value is a warning on the second server against the first.
        ComparisonResultRow fillFactor = Row("fill factor", "value");
        Assert.True(fillFactor.HasDifference());
        Assert.False(fillFactor.Cells[0].Warning);
        Assert.True(fillFactor.Cells[1].Warning);
        // The value rule checks each server on its own and shows its rationale.
        ComparisonResultRow limit = Row("fill factor", "limit");
        // Only prod's limit of 500 fails the less-than-100 rule. Test's limit of 10 passes even
        // though the two values differ.
        Assert.True(limit.Cells[0].Warning);
        Assert.False(limit.Cells[1].Warning);
        Assert.Equal("Keep it small", limit.Cells[0].Tooltip);
        // A row missing on one server is an error there.
        ComparisonResultRow missing = Row("only on prod", "value");
        // test has no "only on prod" row, so its cell is marked MISSING_ROW and Bad.
        Assert.Equal(NullType.MISSING_ROW, missing.Cells[1].NullType);
        Assert.True(missing.Cells[1].Bad);
        // A server column with no cell in the row leaves a gap that the rules pass over.
        var columns = snapshot.Servers.Select(s => new ComparisonSnapshotServerWrapper(s, snapshot)).ToList();
        // A server that is not in the snapshot is placed first. Its cell stays null, and prod's
        // limit cell, now at index 1, still warns.
        columns.Insert(0, new ComparisonSnapshotServerWrapper(new ComparisonSnapshotServer("dr", "DR", "dr.local", false), snapshot));
        ComparisonResultRow gap = ComparisonHelper.ParseComparisonData([snapshot])
            .Single(r => r.ObjectDesc == "fill factor" && r.PropertyDesc == "limit").CompareAndSortCells(columns);
        Assert.Null(gap.Cells[0]);
        Assert.True(gap.Cells[1].Warning);
    }

    [Fact]
    public void Without_keys_each_server_gives_one_row_and_the_server_name_in_text_is_not_a_difference()
    {
        // With no column rules there is no key, so each server's single row merges into one result
        // row.
        var comparison = new Comparison { Guid = Guid.NewGuid(), Name = "Owner", Query = "SELECT owner" };
        var job = new ComparisonJob { Comparisons = [comparison] };
        DataTable Owner(string text)
        {
            var table = new DataTable();
            table.Columns.Add("owner", typeof(string));
            table.Rows.Add(text);
            return table;
        }
        // srv1 and srv2 differ only in the server name part of the text, so srv2 is not flagged,
        // while srv3's different owner is.
        ComparisonSnapshot snapshot = Snapshot(job, ("srv1", Owner("SRV1\\admin")), ("srv2", Owner("SRV2\\admin")), ("srv3", Owner("SRV3\\other")));

        ComparisonResultRow row = Assert.Single(Compare(snapshot));

        Assert.False(row.Cells[1].Warning);
        Assert.True(row.Cells[2].Warning);
    }

    [Fact]
    public void A_comparison_job_file_is_read_and_an_unreadable_one_is_refused()
    {
        string dir = Directory.CreateTempSubdirectory("compare-job").FullName;
        string path = Path.Combine(dir, "job.json");
        // The rule is spelled "Primary Key" and the server type is given as a display string. The
        // assertions below show both read back as their typed values.
        File.WriteAllText(path, """
            {"Servers":[{"Name":"prod","HostName":"db1","ConnectionString":"Server=db1","ServerType":"SQL Server 2019"}],
             "Comparisons":[{"Guid":"9a1bb0a5-58a4-4a0e-9b86-0d6ad3f4c2a1","Name":"Settings","Query":"SELECT 1 AS a",
               "ColumnRules":[{"ColumnName":"a","Rule":"Primary Key"}]}]}
            """);

        ComparisonJob job = ComparisonHelper.ReadInputFile(path, "secret");

        Assert.Same(ServerType.SqlServer2019, job.Servers[0].ServerType);
        // This comparison has a single plain query, which is returned for any server type, here
        // AzureDb.
        Assert.Equal("SELECT 1 AS a", job.Comparisons[0].GetQueryForServerType(ServerType.AzureDb));
        Assert.Equal(["a"], job.Comparisons[0].GetColumnNames(ColumnRuleType.PrimaryKey));

        string binary = Path.Combine(dir, "job.adc");
        File.WriteAllBytes(binary, [0x8f, 0x00, 0x13, 0xfe, 0x41]);
        // Content that does not read as a job and a path to a file that does not exist both throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ComparisonHelper.ReadInputFile(binary, "secret"));
        Assert.Throws<ArgumentException>(() => ComparisonHelper.ReadInputFile(Path.Combine(dir, "none.json"), "secret"));
    }
}

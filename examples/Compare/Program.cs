// Example: capture the queries of a comparison job (plain JSON) on its servers and print the cells that differ.
// A server without a connection string is served by a SQL Server stand-in started from fixtures/compare-<name>.json.
// A job the library refuses (unreadable or encrypted, or not comparable as written) prints the refusal and exits 1.
using Compare.Core.Helpers;
using Compare.Core.Models;
using Compare.Core.Services;
using Stubs.SqlServer;

var jobPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "job.json");
ComparisonJob job;
try
{
    job = ComparisonHelper.ReadInputFile(jobPath, "");
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

var standIns = new List<SqlServerStandIn>();
foreach (var server in job.Servers.Where(s => string.IsNullOrEmpty(s.ConnectionString)))
{
    var fixture = Path.Combine(AppContext.BaseDirectory, "fixtures", $"compare-{server.Name}.json");
    if (!File.Exists(fixture)) continue;
    var standIn = SqlServerStandIn.Start(Fixture.Load(fixture));
    standIns.Add(standIn);
    server.ConnectionString = standIn.ConnectionString;
}

try
{
    ComparisonSnapshot? snapshot = ComparisonSnapshotCapturer.RunQueries(job, 2,
        (name, host, state, message) => Console.WriteLine($"{name} ({host}): {state} {message}"));
    var columns = snapshot!.Servers.Select(s => new ComparisonSnapshotServerWrapper(s, snapshot)).ToList();
    var rows = ComparisonHelper.ParseComparisonData([snapshot]).Select(r => r.CompareAndSortCells(columns)).ToList();

    var differing = rows.Where(r => r.HasDifference()).ToList();
    Console.WriteLine($"{rows.Count} compared values, {differing.Count} differ:");
    foreach (var row in differing)
    {
        var cells = row.Cells.Select(c => $"{c.DataServerWrapper.Server?.ServerName}={c.Value ?? c.NullType.ToString()}{(c.Bad ? " (bad)" : c.Warning ? " (warning)" : "")}");
        Console.WriteLine($"  {row.ComparisonName()} / {row.ObjectDesc} {row.SubObjectDesc} / {row.PropertyDesc}: {string.Join(", ", cells)}");
    }
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
finally
{
    standIns.ForEach(s => s.Dispose());
}
return 0;

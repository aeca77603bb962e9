// Example: advise one SQL Server instance and write the Word report. With a fixture file (the default is the
// stand-in's instance fixture) it starts the SQL Server stand-in on a free port; with a connection string it
// connects to that server.
using Advisor.Core.DocumentGenerator;
using Advisor.Core.Runner;
using Advisor.Core.Snapshots;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using Alvavan.Shared.Utility;
using Examples.Advisor;
using Stubs.SqlServer;

var target = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "fixtures", "advisor-instance.json");
var output = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "advisor-report.docx");
using var standIn = target.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? SqlServerStandIn.Start(Fixture.Load(target)) : null;
var connectionString = standIn?.ConnectionString ?? target;
if (standIn != null) standIn.Log = message => Console.Error.WriteLine("stand-in: " + message);

// The SQL Server build list comes from the maker's site; here it is looked for on this machine (the cloud stand-in's
// address) unless PRINEVIO_SQLSERVER_BUILDS_URL names another. Without it the version checks say so in their findings.
if (Environment.GetEnvironmentVariable("PRINEVIO_SQLSERVER_BUILDS_URL") == null)
    SqlServerVersionUtil.BuildListUrl = "http://127.0.0.1:5080/api/GetSqlServerBuilds";

var connection = SqlUtil.CreateConnection("prineVio Advisor example", connectionString);
if (connection.Error != null)
{
    Console.Error.WriteLine("Cannot connect: " + connection.Error);
    return 1;
}
var server = new Server(connection.MachineName ?? "server") { ServerType = connection.ServerType ?? ServerType.SqlServer2019 };
var instance = new Instance(server, connection);

var host = new HeadlessHost();
var runner = new AdviseRunner(host, host, host, host, host, new StoreCache(null, null)) { AdviseProgressView = host };
host.Runner = runner;
var results = await runner.RunAsync(instance, new AdviseJob(server, false), canAccessAdvisor: true);

Console.WriteLine($"{instance.Name} ({instance.Edition}, {instance.ProductVersion}): {runner.Report.FindingsList.Count} findings");
foreach (var item in runner.Report.FindingsList.OrderByDescending(i => i.Severity))
    Console.WriteLine($"  [{item.GetSeverityDesc()}] {item.IssueName} - {item.ObjectDesc}: {string.Join(" ", item.Findings).ReplaceLineEndings(" ")}");
foreach (var failed in host.Progress.Where(p => p.State is Alvavan.Shared.Enums.ExecutionState.FAILED or Alvavan.Shared.Enums.ExecutionState.ERROR))
    Console.WriteLine($"  task {failed.TaskDesc} failed: {failed.Text}");

AdvisorWordDocumentGenerator.CreateWordDocument(output, new AdviseSnapshot
{
    Name = runner.Report.Name,
    SQLServerName = instance.Name,
    SQLServerVersion = instance.ProductVersion,
    Results = runner.Report.FindingsList,
    InstanceProperties = instance,
});
Console.WriteLine("Word report: " + output);
return 0;

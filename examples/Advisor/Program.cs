// Example: advise one SQL Server instance. With a fixture file (the default is the
// stand-in's instance fixture) it starts the SQL Server stand-in on a free port; with a connection string it
// connects to that server.
using Advisor.Core.Runner;
using Alvavan.Shared.Cache;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using Alvavan.Shared.Utility;
using Examples.Advisor;
using Stubs.SqlServer;

var target = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "fixtures", "advisor-instance.json");
using var standIn = target.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? SqlServerStandIn.Start(Fixture.Load(target)) : null;
var connectionString = standIn?.ConnectionString ?? target;
if (standIn != null) standIn.Log = message => Console.Error.WriteLine("stand-in: " + message);

var connection = SqlUtil.CreateConnection("prineVio Advisor example", connectionString);
if (connection.Error != null)
{
    Console.Error.WriteLine("Cannot connect: " + connection.Error);
    return 1;
}
var server = new Server(connection.MachineName ?? "server") { ServerType = connection.ServerType ?? ServerType.SqlServer2019 };
var instance = new Instance(server, connection);

// The loaders fill the model from the instance's catalog.
string? loadError = null;
InstanceUtil.EnsureInstancePropertiesRetrieved(instance, connection, ref loadError);
Console.WriteLine($"{instance.Name} ({instance.Edition}, {instance.ProductVersion}){(loadError == null ? "" : ": " + loadError)}");

var host = new HeadlessHost();
var runner = new AdviseRunner(host, host, host, host, host, new StoreCache(null, null)) { AdviseProgressView = host };
host.Runner = runner;
// Whether the licence covers the Advisor is the host's to say; this example holds no licence, so the
// runner's licence check refuses the run and reports that.
var results = await runner.RunAsync(instance, new AdviseJob(server, false), canAccessAdvisor: false);
foreach (var refused in results.Results.Values.SelectMany(r => r).Where(r => r.IsError))
    Console.WriteLine("  [Error] " + refused.OutputText);
return 0;

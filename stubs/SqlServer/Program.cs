// Stand-in for a SQL Server instance (not SQL Server): serves one fixture file over TDS on 127.0.0.1.
// Usage: dotnet run --project stubs/SqlServer -- <fixture.json> [port]   (port 0 or none: a free port)
using Stubs.SqlServer;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: sqlserver-standin <fixture.json> [port]");
    return 2;
}

using var server = SqlServerStandIn.Start(Fixture.Load(args[0]), args.Length > 1 ? int.Parse(args[1]) : 0);
server.Log = message => Console.Error.WriteLine(message);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
Console.WriteLine($"Connection string: {server.ConnectionString}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;

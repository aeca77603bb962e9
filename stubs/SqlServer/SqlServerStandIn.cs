// Stand-in for a SQL Server instance (not SQL Server): a TDS listener on 127.0.0.1 that answers from one fixture.
using System.Net;
using System.Net.Sockets;

namespace Stubs.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();

    private SqlServerStandIn(Fixture fixture, int port)
    {
        Fixture = fixture;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public Fixture Fixture { get; }
    public int Port { get; }
    /// <summary>Told of each SQL text that no rule matches.</summary>
    public Action<string>? Log { get; set; }
    public string ConnectionString => $"Data Source=127.0.0.1,{Port};User ID=sa;Password=stand-in;Encrypt=False";

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free port.</summary>
    public static SqlServerStandIn Start(Fixture fixture, int port = 0) => new(fixture, port);

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                client.NoDelay = true;
                _ = Task.Run(() => new TdsConnection(client, this).RunAsync(_stop.Token));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Common.Net;
using Xunit;

namespace Common.Net.Tests;

public class InternetHelperTests
{
    // The helper caches its answer for the process; each case clears it so that it probes again.
    private static bool ProbeFresh(string url)
    {
        typeof(InternetHelper).GetField("connected", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        InternetHelper.ProbeUrl = url;
        return InternetHelper.CheckForInternetConnection();
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void ConnectivityFollowsTheProbeAndIsCached()
    {
        int port = FreePort();
        string url = $"http://127.0.0.1:{port}/generate_204/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        var serving = listener.GetContextAsync().ContinueWith(t =>
        {
            t.Result.Response.StatusCode = 204;
            t.Result.Response.Close();
        });
        try
        {
            Assert.True(ProbeFresh(url));
            serving.Wait(5000);
        }
        finally
        {
            listener.Stop();
        }

        // Nothing listens now, yet the cached answer stands until the cache is cleared.
        Assert.True(InternetHelper.CheckForInternetConnection());
        Assert.False(ProbeFresh(url));
    }
}

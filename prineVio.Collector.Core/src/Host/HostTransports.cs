/*
 * Windows gets local PowerShell or remote WinRM; any other OS family gets a local shell or remote
 * SSH.
 */
namespace prineVio.Collector.Core.Host;

public static class HostTransports
{
    public static HostTransport For(HostOsFamily os, bool remote) => os == HostOsFamily.Windows
        ? (remote ? HostTransport.RemoteWinRm : HostTransport.LocalPowerShell)
        : (remote ? HostTransport.RemoteSsh : HostTransport.LocalShell);
}

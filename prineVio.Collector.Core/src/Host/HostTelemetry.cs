namespace prineVio.Collector.Core.Host;

/// <summary>
/// How host facts are reached: a local or SSH shell, or local or remote WMI.
/// </summary>
public enum HostTransport
{
    /// <summary>
    /// Shell transports run commands through IHostCommandTransport, while WMI transports query
    /// through IWmiQueryRunner.
    /// </summary>
    LocalShell,
    RemoteSsh,
    LocalWmi,
    RemoteWmi,
    RemoteWinRm,
    LocalPowerShell
}

public enum HostOsFamily
{
    Linux,
    Windows
}

/// <summary>
/// Outbound-only command execution.
/// </summary>
public interface IHostCommandTransport
{
    /// <summary>Completed stdout of the command.</summary>
    Task<string> RunCommandAsync(string command, CancellationToken ct);
}

/// <summary>
/// WMI observation seam. Implementations return raw rows keyed by property name.
/// </summary>
public interface IWmiQueryRunner
{
    /// <summary>
    /// Each row maps property names to raw values, which may be null; callers convert types
    /// themselves.
    /// </summary>
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(
        string wql, CancellationToken ct);
}

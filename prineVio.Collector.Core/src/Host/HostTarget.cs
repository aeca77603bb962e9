namespace prineVio.Collector.Core.Host;

public sealed class HostTarget
{
    public string Name { get; set; } = string.Empty;
    public string HostExternalId { get; set; } = string.Empty;

    /// <summary>Stable Guid of the host Resource this target was promoted from (so runs persist against it).</summary>
    public Guid ResourceGuid { get; set; }
    public HostOsFamily OsFamily { get; set; }
    public HostTransport Transport { get; set; }

    /// <summary>Remote address; null for local transports.</summary>
    public string? Address { get; set; }
    /// <summary>
    /// Used only by remote transports.
    /// </summary>
    public int Port { get; set; }
    public string? Username { get; set; }

    public string? Password { get; set; }

    public string? PrivateKeyPath { get; set; }
    public string? PrivateKeyContent { get; set; }
    public string? PrivateKeyPassphrase { get; set; }

    /// <summary>
    /// Used only by remote transports, like Address and Port.
    /// </summary>
    public string? HostKeyFingerprint { get; set; }
    public bool Enabled { get; set; } = true;
}

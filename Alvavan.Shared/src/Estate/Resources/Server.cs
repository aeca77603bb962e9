using Alvavan.Shared.Enums;
using Alvavan.Shared.Models;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>A SQL Server as the user registered it: its name, the host it runs on and its kind.</summary>
public class Server : ResourceBase, IServerObject
{
    public Server()
    {
    }

    public Server(string name)
    {
        Name = name;
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.Server;

    /// <summary>The network name the server is reached at.</summary>
    public string? ServerName { get; set; }

    /// <summary>The name the user gave it.</summary>
    public string? Alias { get; set; }

    /// <summary>The server's kind; null until the program or <see cref="Utility.InstanceUtil"/> sets it.</summary>
    public ServerType? ServerType { get; set; }

    public Server GetServer() => this;
}

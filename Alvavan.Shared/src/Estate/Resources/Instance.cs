using Alvavan.Shared.Enums;
using Alvavan.Shared.Models;
using Alvavan.Shared.Utility;
using ConnectionState = Alvavan.Shared.Sql.ConnectionState;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>
/// A running SQL Server instance: its properties, configuration, trace flags and databases, as
/// <see cref="InstanceUtil.EnsureInstancePropertiesRetrieved"/> reads them.
/// </summary>
public class Instance : ResourceBase, IDatabaseObject, IServerObject
{
    private readonly Dictionary<string, (int Value, int ValueInUse)> _configuration = new(StringComparer.OrdinalIgnoreCase);

    public Instance(Server server, ConnectionState connection)
    {
        Server = server;
        Connection = connection;
        Name = server.Name;
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.Instance;

    public Server Server { get; }
    public ConnectionState Connection { get; }

    /// <summary>True once the instance's properties have been read.</summary>
    public bool PropertiesRetrieved { get; set; }

    public List<Database> Databases { get; set; } = new();
    public Database? TempDB { get; set; }

    public string Edition { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string Collation { get; set; } = "";
    public int CpuCores { get; set; }
    public int SocketCount { get; set; }
    public int Numas { get; set; }
    public decimal PhysicalMemGb { get; set; }
    public string MemoryModelDesc { get; set; } = "";
    public string AffinityTypeDesc { get; set; } = "";
    public int MaxWorkerCount { get; set; }
    public DateTime StartDateTime { get; set; }

    /// <summary>The trace flags enabled globally.</summary>
    public HashSet<short> TraceFlags { get; } = new();

    public IEnumerable<string> ConfigurationNames => _configuration.Keys;

    public void SetConfigurationValue(string name, int value, int valueInUse) => _configuration[name] = (value, valueInUse);

    /// <summary>The configured value (sp_configure), boxed as int; null for an unknown name.</summary>
    public object? GetConfigurationValue(string name) => _configuration.TryGetValue(name, out var v) ? v.Value : null;

    /// <summary>The value in use, boxed as int; null for an unknown name.</summary>
    public object? GetConfigurationValueInUse(string name) => _configuration.TryGetValue(name, out var v) ? v.ValueInUse : null;

    public ServerType GetServerType() => Server.ServerType!;

    /// <summary>How long the instance has run, e.g. "3 days".</summary>
    public string GetStartDatePeriodDesc() => DateTimeUtil.FormatDifferenceFromNow(StartDateTime);

    public string GetDesc(IDatabaseObject? selected) => Name;

    public string GetTypeDesc() => "Instance";

    public Server GetServer() => Server;
}

using Alvavan.Shared.Enums;
using Alvavan.Shared.Models;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>
/// A database of an instance. Its properties, files and tables are read by
/// <see cref="Utility.DatabaseUtil.EnsureAllDatabaseDataPopulated"/>; until then they are null.
/// </summary>
public class Database : ResourceBase, IDatabaseObject, IServerObject
{
    public Database(string name)
    {
        Name = name;
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.Database;

    public Server? Server { get; set; }
    public bool IsTempDb { get; set; }
    public string StateDesc { get; set; } = "";

    public DatabaseProperties? Properties { get; set; }
    public DatabaseCreationAndBackupInfo? CreationAndBackupInfo { get; set; }
    public List<DatabaseFile>? Files { get; set; }
    public List<Table>? Tables { get; set; }

    public string GetDesc(IDatabaseObject? selected) => Name;

    public string GetTypeDesc() => "Database";

    public Server? GetServer() => Server;
}

namespace Alvavan.Shared.Enums;

/// <summary>The kinds of estate resource that results are mapped to.</summary>
public enum ResourceTypeEnum
{
    Server,
    Instance,
    Database,
    DatabaseFile,
    Table,
    Index,
    ConfigFile
}

using Alvavan.Shared.Enums;
using Alvavan.Shared.Models;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>A data or log file of a database, with its size, free space and growth setting.</summary>
public class DatabaseFile : ResourceBase, IDatabaseObject
{
    /// <summary>As sys.database_files.type_desc names them; ROWS and DATA are the same type.</summary>
    public enum FileType
    {
        DATA,
        ROWS = DATA,
        LOG
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.DatabaseFile;

    public Database? OwningDatabase { get; set; }
    public FileType Type { get; set; }
    public string FileGroupName { get; set; } = "";
    public string Path { get; set; } = "";
    public decimal SizeMb { get; set; }
    public decimal SpaceUsedMb { get; set; }
    public decimal FreeSpaceMb { get; set; }
    public decimal GrowthMb { get; set; }
    public long GrowthBytes { get; set; }
    public decimal GrowthPercent { get; set; }
    public bool IsGrowthPercent { get; set; }
    public bool IsAutoGrowthEnabled { get; set; }

    /// <summary>"Data" or "Log".</summary>
    public string GetFileTypeDesc() => Type == FileType.LOG ? "Log" : "Data";

    public string GetDesc(IDatabaseObject? selected) =>
        selected == OwningDatabase || OwningDatabase == null ? Name : OwningDatabase.Name + "." + Name;

    public string GetTypeDesc() => GetFileTypeDesc() + " File";
}

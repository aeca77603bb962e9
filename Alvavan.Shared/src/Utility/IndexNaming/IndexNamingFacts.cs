namespace Alvavan.Shared.Utility.IndexNaming;

/// <summary>What a naming script may read about one index; each property is a name in the script.</summary>
public class IndexNamingFacts
{
    public string TableName { get; set; } = string.Empty;
    public bool IsPrimaryKey { get; set; }
    public bool IsClusteredIndex { get; set; }
    public bool IsColumnstoreIndex { get; set; }
    public bool IsNonClusteredColumnStoreIndex { get; set; }
    public bool IsUniqueIndex { get; set; }
    public bool IsUniqueConstraint { get; set; }
    public List<string> IndexedColumns { get; set; } = new();
    public List<string> IncludedColumns { get; set; } = new();
}

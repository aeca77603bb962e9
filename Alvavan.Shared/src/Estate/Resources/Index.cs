using System.Text.RegularExpressions;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Models;

namespace Alvavan.Shared.Estate.Resources;

/// <summary>An index of a table (or a proposed one), with its options, size and usage since the last restart.</summary>
public class Index : ResourceBase, IDatabaseObject, IServerObject, ICloneable
{
    /// <summary>Valued as sys.indexes.type; the Pascal-case members are other names for the same types.</summary>
    public enum Types
    {
        HEAP = 0,
        CLUSTERED = 1,
        NONCLUSTERED = 2,
        XML = 3,
        SPATIAL = 4,
        CLUSTERED_COLUMN_STORE = 5,
        NONCLUSTERED_COLUMN_STORE = 6,
        NONCLUSTERED_HASH = 7,
        Heap = HEAP,
        Clustered = CLUSTERED,
        Nonclustered = NONCLUSTERED,
        Columnstore = CLUSTERED_COLUMN_STORE,
        NonClusteredColumnstore = NONCLUSTERED_COLUMN_STORE
    }

    private static readonly Regex DropSql = new(@"\bDROP\s+(INDEX|CONSTRAINT)\b", RegexOptions.IgnoreCase);

    public Index(Table owningTable)
    {
        OwningTable = owningTable;
    }

    public override ResourceTypeEnum ResourceType => ResourceTypeEnum.Index;

    public Table OwningTable { get; }
    public int IndexId { get; set; }
    public Types Type { get; set; }
    public string TypeDesc { get; set; } = "";
    public bool IsPrimaryKey { get; set; }
    public bool IsUnique { get; set; }
    public bool IsUniqueConstraint { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsHypothetical { get; set; }
    public bool IsPadded { get; set; }
    public bool AllowRowLocks { get; set; } = true;
    public bool AllowPageLocks { get; set; } = true;
    public bool IgnoreDuplicateKeys { get; set; }
    public bool HasFilter { get; set; }
    public string? FilterDefinition { get; set; }
    public byte FillFactor { get; set; }

    /// <summary>The fill factor that applies: the index's own, or the server's when that is 0.</summary>
    public byte EffectiveFillFactor { get; set; }

    /// <summary>True for an index that does not exist yet (a proposal).</summary>
    public bool Missing { get; set; }

    public double EstimatedImpact { get; set; }

    public List<IndexedColumn> Columns { get; set; } = new();
    public List<string> IncludedColumns { get; set; } = new();

    public double PercentFragmentation { get; set; }
    public long PageCount { get; set; }
    public long SizeBytes { get; set; }
    public long Seeks { get; set; }
    public long Scans { get; set; }
    public long Lookups { get; set; }
    public long Updates { get; set; }

    public string? TableName => OwningTable?.Name;

    /// <summary>The bracketed index name, e.g. [IX_Orders_Date].</summary>
    public string QualifiedName => "[" + Name.Replace("]", "]]") + "]";

    public List<string> ColumnNames => Columns.Select(c => c.Name).ToList();
    public int ColumnCount => Columns.Count;
    public int IncludedColumnCount => IncludedColumns.Count;
    public int TotalColumnCount => ColumnCount + IncludedColumnCount;
    public long TotalReads => Seeks + Scans + Lookups;

    /// <summary>A copy whose column lists are its own, so they can be changed without changing this index.</summary>
    public object Clone()
    {
        var copy = (Index)MemberwiseClone();
        copy.Columns = Columns.Select(c => new IndexedColumn { Name = c.Name, IsDescending = c.IsDescending }).ToList();
        copy.IncludedColumns = new List<string>(IncludedColumns);
        copy.ChildResources = new List<IResource>();
        return copy;
    }

    /// <summary>True when <paramref name="other"/>'s key columns are the first key columns of this index, in order.</summary>
    public bool ContainsSameColumnsOrMore(Index other)
    {
        if (other.Columns.Count > Columns.Count)
            return false;
        for (int i = 0; i < other.Columns.Count; i++)
        {
            if (!Columns[i].Name.Equals(other.Columns[i].Name, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    public HashSet<string> GetColumnsNamesAndIncludedColumns()
    {
        var names = new HashSet<string>(ColumnNames);
        names.UnionWith(IncludedColumns);
        return names;
    }

    /// <summary>The script that drops this index (or its constraint) from <paramref name="table"/>.</summary>
    public string GetDropSql(Table table)
    {
        if (IsPrimaryKey || IsUniqueConstraint)
            return table.UseDatabaseStatement + "ALTER TABLE " + table.QualifiedSchemaAndName + " DROP CONSTRAINT " + QualifiedName + ";";
        return table.UseDatabaseStatement + "DROP INDEX " + QualifiedName + " ON " + table.QualifiedSchemaAndName + ";";
    }

    /// <summary>Whether a script drops an index or a constraint.</summary>
    public static bool IsDropSql(string? sql) => sql != null && DropSql.IsMatch(sql);

    public string GetIndexUsageStatsText() =>
        " (" + Seeks + " seeks, " + Scans + " scans, " + Lookups + " lookups, " + Updates + " updates)";

    public string GetDesc(IDatabaseObject? selected) =>
        selected == OwningTable ? Name : OwningTable.GetDesc(selected) + "." + QualifiedName;

    public string GetTypeDesc() => "Index";

    public Server? GetServer() => OwningTable.GetServer();
}

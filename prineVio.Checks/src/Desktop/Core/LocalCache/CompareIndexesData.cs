namespace Desktop.Core.LocalCache;

/// <summary>
/// Bundles the actual indexes from a database with index creation proposals,
/// for a side-by-side comparison view.
/// </summary>
public class CompareIndexesData
{
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Existing indexes and proposals share this one list and are told apart only by
    /// IndexComparisonInfo.Missing.
    /// </summary>
    public List<IndexComparisonInfo> Indexes { get; set; } = new();
}

/// <summary>
/// Normalised index data, used by the index comparison view.
/// </summary>
public class IndexComparisonInfo
{
    public string Title { get; set; } = string.Empty;

    /// <summary>Index name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>DBMS-native index type label.</summary>
    public string? TypeDesc { get; set; }

    public bool IsPrimaryKey     { get; set; }
    public bool IsUnique         { get; set; }
    public bool IsUniqueConstraint { get; set; }

    public int  EffectiveFillFactor { get; set; }

    public bool AllowRowLocks  { get; set; }
    public bool AllowPageLocks { get; set; }
    public bool IgnoreDuplicateKeys { get; set; }
    /// <summary>
    /// CloneAsProposal does not copy IsDisabled or IsHypothetical, so a proposal built from an
    /// index always starts with both false.
    /// </summary>
    public bool IsDisabled       { get; set; }
    public bool IsHypothetical   { get; set; }

    public bool   HasFilter        { get; set; }
    public string? FilterDefinition { get; set; }

    /// <summary>
    /// CloneAsProposal copies none of these size and usage statistics, so a proposal starts with
    /// all of them at zero.
    /// </summary>
    public double PercentFragmentation { get; set; }
    public long   PageCount            { get; set; }
    public long   SizeBytes            { get; set; }
    public long   RowCount             { get; set; }

    /// <summary>Cumulative seek / scan / lookup / update counters.</summary>
    public long   Seeks    { get; set; }
    public long   Scans    { get; set; }
    public long   Lookups  { get; set; }
    public long   Updates  { get; set; }

    /// <summary>True for a proposed index, false for an existing one.</summary>
    public bool Missing { get; set; }

    /// <summary>
    /// CloneAsProposal does not carry this over, so a cloned proposal starts at 0 until it is set.
    /// </summary>
    public double EstimatedImpact { get; set; }

    /// <summary>Key columns in index order.</summary>
    public List<IndexColumnInfo> Columns { get; set; } = new();

    /// <summary>INCLUDE columns (no sort order).</summary>
    public List<string> IncludedColumns { get; set; } = new();

    /// <summary>Copy the index shape into a new row marked as a proposal.</summary>
    public IndexComparisonInfo CloneAsProposal() => new()
    {
        Title              = Title,
        Name               = Name,
        TypeDesc           = TypeDesc,
        IsPrimaryKey       = IsPrimaryKey,
        IsUnique           = IsUnique,
        IsUniqueConstraint = IsUniqueConstraint,
        EffectiveFillFactor = EffectiveFillFactor,
        AllowRowLocks      = AllowRowLocks,
        AllowPageLocks     = AllowPageLocks,
        IgnoreDuplicateKeys = IgnoreDuplicateKeys,
        HasFilter          = HasFilter,
        FilterDefinition   = FilterDefinition,
        Columns            = Columns.ToList(),
        IncludedColumns    = IncludedColumns.ToList(),
        Missing            = true,
    };
}

/// <summary>Per-column entry on <see cref="IndexComparisonInfo.Columns"/>, with ASC/DESC marker.</summary>
public class IndexColumnInfo
{
    /// <summary>
    /// CloneAsProposal copies the column list but not the column objects, so an index and its
    /// proposal share these instances and a change to one shows in both.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public bool IsDescendingKey { get; set; }
}

using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>Per-column aggregate produced by the audit workers.</summary>
public sealed class ColumnAudit
{
    public string ColumnName { get; init; } = string.Empty;
    public string SchemaName { get; init; } = string.Empty;
    public string DataType { get; init; } = string.Empty;
    public int? DeclaredMaxLength { get; init; }
    public long? ActualMaxLength { get; init; }
    public long? UsedChars { get; init; }
    public long? SampledRows { get; init; }
    public long? TotalRows { get; init; }
    public bool? CanBit { get; init; }
    public bool? CanTinyint { get; init; }
    public bool? CanSmallint { get; init; }
    public bool? CanInt { get; init; }
    public bool? CanBigint { get; init; }
    public bool? CanDecimal { get; init; }
    public bool? CanDate { get; init; }
    public bool? CanDatetime2 { get; init; }
    public bool? CanAscii { get; init; }

    /// <summary>Fraction of the table that was examined (0..1).</summary>
    public double Coverage =>
        TotalRows is > 0 && SampledRows is { } s
            ? Math.Min(1.0, (double)s / TotalRows.Value)
            : 0.0;
}

/// <summary>A single downsizing recommendation for one table column.</summary>
public sealed class TypeSuitabilityRecommendation
{
    public required string Rule { get; init; }
    public required string FromType { get; init; }
    public required string ToType { get; init; }
    public required string Reason { get; init; }
    public required List<string> Findings { get; init; }

    /// <summary>Bytes saved per row, where a byte-size calculation applies.</summary>
    public int? BytesSavedPerRow { get; init; }
}

namespace Compare.Core.Models;

/// <summary>One server's value in a comparison result row, with the flags the column rules set on it.</summary>
public class ComparisonResultCell
{
    public ComparisonResultCell(ComparisonSnapshotServerWrapper dataServerWrapper, string? value, NullType nullType, string? error, ComparisonSnapshotResultSetRow? row)
    {
        DataServerWrapper = dataServerWrapper;
        Value = value;
        NullType = nullType;
        Error = error;
        Row = row;
    }

    public ComparisonSnapshotServerWrapper DataServerWrapper { get; }
    public string? Value { get; }
    public NullType NullType { get; }
    public string? Error { get; }
    public ComparisonSnapshotResultSetRow? Row { get; }

    public bool Bad { get; set; }
    public bool Warning { get; set; }
    public bool NotApplicable { get; set; }
    public bool Suppressed { get; set; }
    public string? Tooltip { get; set; }
}

namespace Compare.Core.Models;

/// <summary>
/// A server of a snapshot, as a column of the comparison results. Two wrappers are equal when they
/// hold the same server of the same snapshot, so a new wrapper finds the entries made with another.
/// </summary>
public class ComparisonSnapshotServerWrapper
{
    public ComparisonSnapshotServerWrapper(ComparisonSnapshotServer? server, ComparisonSnapshot? data)
    {
        Server = server;
        Data = data;
    }

    public ComparisonSnapshotServer? Server { get; }
    public ComparisonSnapshot? Data { get; }

    public override bool Equals(object? obj) =>
        obj is ComparisonSnapshotServerWrapper other && ReferenceEquals(Server, other.Server) && ReferenceEquals(Data, other.Data);

    public override int GetHashCode() => HashCode.Combine(Server, Data);
}

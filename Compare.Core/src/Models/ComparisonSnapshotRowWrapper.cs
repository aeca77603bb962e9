/*
 * Pairs one server's result row for a line of the comparison with a NullType status, so that a
 * missing result set, a missing row, a query error and an unreadable availability-group database
 * can be told apart. The constructor is private, so these static factories are the only way to
 * make one.
 */
namespace Compare.Core.Models;

/// <summary>A server's row for one line of the comparison, or why it has none.</summary>
public class ComparisonSnapshotRowWrapper
{
    private ComparisonSnapshotRowWrapper(ComparisonSnapshotResultSetRow? row, NullType status, string? error)
    {
        Row = row;
        Status = status;
        Error = error;
    }

    public ComparisonSnapshotResultSetRow? Row { get; }
    public NullType Status { get; }
    public string? Error { get; }

    /// <summary>
    /// A found row carries VALUE_NOT_NULL and no error.
    /// </summary>
    public static ComparisonSnapshotRowWrapper factory(ComparisonSnapshotResultSetRow row) => new(row, NullType.VALUE_NOT_NULL, null);

    public static ComparisonSnapshotRowWrapper factoryMissingResultSet() => new(null, NullType.MISSING_RESULT_SET, null);

    public static ComparisonSnapshotRowWrapper factoryMissingRow() => new(null, NullType.MISSING_ROW, null);

    public static ComparisonSnapshotRowWrapper factoryError(string error) => new(null, NullType.ERROR, error);

    public static ComparisonSnapshotRowWrapper factoryNonReadableAvailabilityGroup(string error) =>
        new(null, NullType.MISSING_READ_ONLY_AVAILABILITY_GROUP, error);
}

using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// The consensus standard for a single sibling attribute across a report's resources, and the
/// resources that disagree with it.
/// </summary>
public sealed record AttributeConsensus(
    int AttributeTypeId,
    [property: StringLength(300)] string AttributeName,
    [property: StringLength(200)] string? DisplayName,
    [property: StringLength(1000)] string? NodePath,
    [property: StringLength(200)] string? ConsensusValue,
    int AgreeingCount,
    int TotalCount,
    int AbsentCount,
    IReadOnlyList<ConsensusOutlier> Outliers,
    bool HasConsensus,
    bool IsLikelyWrong)
{
    /// <summary>Number of resources that disagree with the consensus.</summary>
    public int OutlierCount => Outliers.Count;

    /// <summary>True when every resource agrees and there is no consensus breach to draw attention to.</summary>
    public bool IsUnanimous => Outliers.Count == 0 && AgreeingCount == TotalCount && TotalCount > 0;

    /// <summary>Human-readable agreement summary, e.g. "3 of 4".</summary>
    public string AgreementText => $"{AgreeingCount:N0} of {TotalCount:N0}";

    /// <summary>A consensus with no data, used for attributes that cannot be scored.</summary>
    public static AttributeConsensus None(WebAttributeRow row)
    {
        // Throws ArgumentNullException on a null row, before any member is read, rather than a
        // NullReferenceException partway through building the record.
        ArgumentNullException.ThrowIfNull(row);
        // All counts are zero and Outliers is an empty array, so OutlierCount is 0, AgreementText
        // reads "0 of 0" and IsUnanimous stays false because it requires TotalCount above zero.
        // HasConsensus and IsLikelyWrong are both false, so an unscored attribute is never
        // flagged.
        return new AttributeConsensus(
            row.AttributeTypeId,
            row.AttributeName,
            row.DisplayName,
            row.NodePath,
            ConsensusValue: null,
            AgreeingCount: 0,
            TotalCount: 0,
            AbsentCount: 0,
            Outliers: Array.Empty<ConsensusOutlier>(),
            HasConsensus: false,
            IsLikelyWrong: false);
    }
}

/// <summary>
/// A single resource that disagrees with its sibling consensus. An absent attribute (<see cref="IsAbsent"/>)
/// is also an outlier.
/// </summary>
public sealed record ConsensusOutlier(
    int ColumnIndex,
    [property: StringLength(200)] string ResourceName,
    [property: StringLength(200)] string? Value,
    bool IsAbsent);

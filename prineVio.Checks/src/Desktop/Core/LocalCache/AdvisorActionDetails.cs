namespace Desktop.Core.LocalCache;

/// <summary>An action offered with a finding, e.g. a comparison of indexes.</summary>
public class AdvisorActionDetails
{
    /// <summary>The name of an <see cref="LocalCache.ActionType"/> value.</summary>
    public string ActionType { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>The payload of a <see cref="LocalCache.ActionType.CompareIndexes"/> action.</summary>
    public CompareIndexesData? CompareIndexes { get; set; }
}

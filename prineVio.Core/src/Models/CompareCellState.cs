namespace prineVio.Core.Models;

public enum CompareCellState
{
    Match = 0,
    Different = 1,
    Missing = 2,
    /// <summary>
    /// These aliases reuse existing values: None is Match and Difference is Missing.
    /// </summary>
    None = Match,
    Difference = Missing,
    Neutral = Different
}

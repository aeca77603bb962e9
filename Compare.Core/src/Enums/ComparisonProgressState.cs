/*
 * Four-state enum for a comparison's progress, ending in completion or failure.
 */
namespace Compare.Core.Enums
{
    public enum ComparisonProgressState
    {
        Pending,
        InProgress,
        Complete,
        Failed
    }
}

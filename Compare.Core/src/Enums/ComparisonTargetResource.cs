/*
 * Enum naming the resource level a comparison targets, from instance down to index.
 */
namespace Compare.Core.Enums
{
    public enum ComparisonTargetResource
    {
        Instance,
        Database,
        Table,
        Index,
    }
}

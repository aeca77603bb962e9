/*
 * Two-member enum separating attribute data from metric data; no behaviour attached.
 */
namespace Compare.Core.Enums
{
    public enum ComparisonDataType
    {
        Attribute,
        Metric,    
    }
}

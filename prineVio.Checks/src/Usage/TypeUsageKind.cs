using System;

namespace prineVio.Checks.Usage
{
    /// <summary>
    /// Whether a type is an attribute or a metric.
    /// </summary>
    public enum TypeUsageKind
    {
        /// <summary>
        /// Attribute is value 0, so a default-initialized kind reads as an attribute.
        /// </summary>
        Attribute,
        Metric
    }
}

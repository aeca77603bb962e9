using System;

namespace prineVio.Core.Interfaces
{
    // One point on a metric's trend line: the resource the sample belongs to,
    // the metric it is a sample of, when it was taken, and the value.
    public sealed record MetricSamplePoint(
        Guid ResourceGuid,
        int MetricTypeId,
        DateTime TimestampUtc,
        decimal Value);
}

/*
 * Holds one hour's aggregate of a metric's samples, as read by the client's hourly metrics query.
 */
namespace prineVio.Contracts;

public class ApiMetricHourlyDto
{
    public DateTime HourUtc { get; set; }
    public decimal LastValue { get; set; }
    public decimal MinValue { get; set; }
    public decimal MaxValue { get; set; }
    public decimal SumValue { get; set; }
    public int SampleCount { get; set; }
}

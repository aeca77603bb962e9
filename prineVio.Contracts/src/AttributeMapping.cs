namespace prineVio.Contracts;

/// <summary>One result column of a connector script mapped to an attribute and/or a metric.</summary>
public class AttributeMapping
{
    public string Column { get; set; } = "";
    public string AttributePath { get; set; } = "";
    public int? AttributeTypeId { get; set; }
    public int? MetricTypeId { get; set; }
    public bool MetricOnly { get; set; }
    public int? RefreshIntervalSeconds { get; set; }
}

namespace prineVio.Contracts;

/// <summary>One guard rule on the wire: an action and the connection fields it matches (null = any).</summary>
public class GuardRuleDto
{
    public Guid RuleGuid { get; set; }
    public int Action { get; set; }
    public string? LoginName { get; set; }
    public string? ApplicationName { get; set; }
    public bool ApplicationUnset { get; set; }
    public string? SourceAddress { get; set; }
    public List<int>? MatchDays { get; set; }
    public int? AfterMinuteOfDay { get; set; }
    public int? BeforeMinuteOfDay { get; set; }
}

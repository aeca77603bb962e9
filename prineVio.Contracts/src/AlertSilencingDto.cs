namespace prineVio.Contracts;

/// <summary>The window in which alerts are silenced while a change is made.</summary>
public class AlertSilencingDto
{
    public DateTime? StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
}

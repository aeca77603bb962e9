namespace prineVio.Contracts;

/// <summary>Per-target health a collector may send with a heartbeat.</summary>
public class CollectorTargetHealthDto
{
}

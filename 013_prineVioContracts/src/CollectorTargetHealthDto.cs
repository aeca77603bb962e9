namespace prineVio.Contracts;

/// <summary>Per-target health a collector may send with a heartbeat (no fields are filled yet).</summary>
public class CollectorTargetHealthDto
{
}

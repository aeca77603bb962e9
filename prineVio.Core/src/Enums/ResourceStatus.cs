namespace prineVio.Core.Enums;

/// <summary>
/// Health status of a resource.
/// </summary>
public enum ResourceStatus
{
    /// <summary>
    /// Same numbers as ResourceStatusCode; change both together.
    /// </summary>
    Healthy = 0,
    Warning = 1,
    Critical = 2,
    Unknown = 3,
    Online = Healthy,
    Degraded = Warning
}

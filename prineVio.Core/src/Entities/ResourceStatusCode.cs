/*
 * Four resource health codes, numbered the same as ResourceStatus.
 */
namespace prineVio.Core.Entities;

public enum ResourceStatusCode
{
    Healthy = 0,
    Warning = 1,
    Critical = 2,
    Unknown = 3
}

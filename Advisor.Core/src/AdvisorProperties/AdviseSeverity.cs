/*
 * Severity levels for advisor checks, numbered 0 to 7 in ascending order.
 */
namespace Advisor.Core.AdvisorProperties;

public enum AdviseSeverity
{
    NotChecked = 0,
    Pass = 1,
    Info = 2,
    Low = 3,
    Medium = 4,
    High = 5,
    Critical = 6,
    Error = 7
}

/*
 * Ranks finding levels from None (0) up to Critical (4), then ERROR (5).
 */
namespace Alvavan.Shared.Enums;

public enum Severity
{
    None,
    Low,
    Medium,
    High,
    Critical,
    ERROR
}

/*
 * Enumerates three selection modes, All, Clear and Invert, in that order.
 */
namespace CommonUI.Misc;

public enum SelectMode
{
    All,
    Clear,
    Invert
}

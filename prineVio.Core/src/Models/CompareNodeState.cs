/*
 * The values are explicit, 0 through 2, and Clean is the zero default.
 */
namespace prineVio.Core.Models;

public enum CompareNodeState
{
    Clean = 0,
    DiffersInside = 1,
    DiffersHere = 2
}

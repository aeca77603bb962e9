/*
 * Gives a check's fixed Guid and name, and its run interval settings, which can be changed.
 */
namespace Alvavan.Shared.Check;

public interface ICheck
{
    Guid Guid { get; }
    string Name { get; }
    int Interval { get; set; }
    double IntervalActiveMultiplier { get; set; }
}

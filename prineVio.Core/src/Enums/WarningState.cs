/*
 * Ranks warning states by urgency and picks the more urgent of two.
 */
namespace prineVio.Core.Enums;

public enum WarningState
{
    Ok = 0,
    DueSoon = 1,
    MissingDate = 2,
    Expired = 3,
    Missing = MissingDate,
    Healthy = Ok
}

public static class WarningStateExtensions
{
    public static int Urgency(this WarningState state) => state switch
    {
        WarningState.Expired => 3,
        WarningState.MissingDate => 2,
        WarningState.DueSoon => 1,
        _ => 0,
    };

    /// <summary>
    /// On a tie the first argument is returned, so aliases such as Missing and MissingDate compare
    /// as equal.
    /// </summary>
    public static WarningState Worse(this WarningState a, WarningState b)
        => Urgency(a) >= Urgency(b) ? a : b;
}

namespace prineVio.Checks;

/// <summary>
/// Whether a guard applies to what it was asked about.
/// </summary>
public enum GuardApplicability
{
    /// <summary>Not yet decided.</summary>
    Undecided = 0,

    /// <summary>The guard applies.</summary>
    Applies = 1,

    /// <summary>The guard does not apply.</summary>
    DoesNotApply = 2,
}

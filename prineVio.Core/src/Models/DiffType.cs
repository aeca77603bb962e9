namespace prineVio.Core.Models;

/// <summary>
/// Values are numbered by declaration order, so reordering changes any stored number.
/// </summary>
public enum DiffType
{
    Same,         // Identical on all comparable resources
    Different,    // Differs across comparable resources
    Partial,      // Present on some, missing on others
    NotCompared,  // Not compared (mixed resource types, etc)
    Full,
    ValuesOnly,
    Sequence,
    SequenceWithNulls
}

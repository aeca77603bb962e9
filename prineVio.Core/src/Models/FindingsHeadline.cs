namespace prineVio.Core.Models;

/// <summary>
/// Renders the human summaries drawn from the finding counts — the headline,
/// the empty "Fix now" line, and the "nothing at all" state — kept in one
/// place so every surface says the same sentence.
/// </summary>
public static class FindingsHeadline
{
    /// <summary>
    /// The one-sentence summary drawn at the top, before the lists.
    /// <paramref name="notCollected"/> is <c>null</c> when the caller did not
    /// compute it.
    /// </summary>
    public static string Compose(int fixNow, int worthWatching, int? notCollected)
    {
        // The fix-now part is always present, so the headline is never empty; zero reads "Nothing
        // to fix".
        List<string> parts =
        [
            fixNow switch
            {
                1 => "1 thing to fix now",
                0 => "Nothing to fix",
                _ => $"{fixNow:N0} things to fix now",
            },
        ];
        // Zero watchers are left out rather than written as "0 worth watching".
        if (worthWatching > 0)
            parts.Add(worthWatching == 1 ? "1 worth watching" : $"{worthWatching:N0} worth watching");
        // Null (not computed) and zero both drop this part; only a positive count shows it.
        if (notCollected is > 0)
            parts.Add(notCollected == 1 ? "1 thing nobody is collecting" : $"{notCollected:N0} things nobody is collecting");
        // Parts are joined with "; " and end in a single full stop, e.g. 2, 1, null gives "2
        // things to fix now; 1 worth watching."
        return string.Join("; ", parts) + ".";
    }

    /// <summary>
    /// The line shown when the "Fix now" section is empty, so a quiet section
    /// does not read as "the whole page is empty." Returns only the sentence,
    /// not the heading, so a caller draws it under its own heading.
    /// </summary>
    public static string EmptyFixNow(int worthWatching, int? notCollected)
    {
        // A positive not-collected count takes precedence over worthWatching, since the page would
        // otherwise overstate coverage.
        if (notCollected is > 0)
            return "Nothing needs fixing in what we are collecting — but " +
                (notCollected == 1
                    ? "one thing is not being collected"
                    : $"{notCollected:N0} things are not being collected") +
                ", so this is not the whole estate.";
        // When coverage was not computed, the sentence stays limited to "what we are collecting"
        // rather than claiming the whole estate.
        if (notCollected is null)
            return worthWatching > 0
                ? "Nothing needs fixing in what we are collecting. There are things worth watching."
                : "Nothing needs fixing in what we are collecting.";
        // Only reached with notCollected exactly zero, so coverage is known to be complete and the
        // wording can be unqualified.
        return worthWatching > 0
            ? "Nothing needs fixing right now. There are things worth watching."
            : "Nothing needs fixing, and nothing is waiting to be watched.";
    }

    /// <summary>
    /// The short line for a surface with no open findings at all: either
    /// everything collected has been checked, or nothing has been checked yet
    /// (do not say healthy about a thing we know nothing about).
    /// </summary>
    public static string NothingAtAll(DateTime? lastCheckedUtc) =>
        lastCheckedUtc is not null
            ? "Nothing open. Everything we collect has been checked."
            : "Nothing has been checked yet.";
}

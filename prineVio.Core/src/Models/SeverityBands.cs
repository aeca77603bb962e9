namespace prineVio.Core.Models;

/// <summary>
/// The advise severity bands, ranked by <see cref="Rank"/> (<see cref="Critical"/> worst).
/// This is the single definition of the band set.
/// <para>
/// Deliberately not the same set as <see cref="prineVio.Contracts.SeverityLevels"/>:
/// that is the <i>capture</i> vocabulary written into persisted advise rows.
/// This is the <i>user-facing</i> one: every persisted severity needs a bucket to
/// fall into, and anything unrecognised lands in <see cref="Other"/> rather than
/// being silently dropped.
/// </para>
/// </summary>
public static class SeverityBands
{
    /// <summary>
    /// An unrecognised advisory; the seventh band.
    /// </summary>
    public const string Other = nameof(Other);

    /// <summary>
    /// An informational advisory; the sixth band.
    /// </summary>
    public const string Info = nameof(Info);

    /// <summary>
    /// A low-severity advisory; the fifth band.
    /// </summary>
    public const string Low = nameof(Low);

    /// <summary>
    /// An error advisory; the second band.
    /// </summary>
    public const string Error = nameof(Error);

    /// <summary>
    /// A higher-severity advisory; the third band.
    /// </summary>
    public const string High = nameof(High);

    /// <summary>
    /// A medium-severity advisory; the fourth band.
    /// </summary>
    public const string Medium = nameof(Medium);

    /// <summary>
    /// A critical advisory; the first band.
    /// </summary>
    public const string Critical = nameof(Critical);

    /// <summary>
    /// Every band.
    /// </summary>
    public static readonly string[] All = 
    [
        Critical,
        High,
        Medium,
        Low,
        Info,
        Error,
        Other
    ];

    /// <summary>
    /// The bands shown by default: everything except <see cref="Info"/>, which is
    /// overwhelmingly most of a session and makes a count read as if
    /// nothing else had been found.
    /// </summary>
    public static readonly string[] DefaultActive =
    [
        Critical,
        High,
        Medium,
        Low,
        Error,
        Other
    ];

    /// <summary>
    /// The severities a query or firing filter accepts, worst first (the
    /// <see cref="Rank"/> order of their bands), as a comma-separated list. Meant to be
    /// used wherever the client asks for &quot;every severity&quot;, so it agrees with
    /// the Pareto order downstream. It also names <c>Warning</c> and <c>Information</c>,
    /// which no band names.
    /// </summary>
    public static readonly string RankOrderCsv = string.Join(',',
        new[] { Critical, Error, High, Medium, "Warning", Low, Info, "Information" }
            .OrderBy(RankOfSeverity));

    /// <summary>
    /// Maps a persisted severity label onto its band. An unrecognised one is <see cref="Other"/>.
    /// </summary>
    public static string Of(string? severity) => prineVio.Contracts.SeverityLevels.Normalise(severity) switch
    {
        Critical => Critical,
        High => High,
        Medium => Medium,
        Low => Low,
        Info => Info,
        Error => Error,
        _ => Other
    };

    /// <summary>0 = most severe. An unrecognised band ranks last, like <see cref="Other"/>.</summary>
    public static int Rank(string band) => band switch
    {
        Critical => 0,
        Error => 1,
        High => 2,
        Medium => 3,
        Low => 4,
        Info => 5,
        Other => 6,
        _ => 6
    };

    /// <summary>Inverse of <see cref="Rank"/>; <c>null</c> for a rank outside 0-6.</summary>
    public static string? FromRank(int? rank) => rank switch
    {
        0 => Critical,
        1 => Error,
        2 => High,
        3 => Medium,
        4 => Low,
        5 => Info,
        6 => Other,
        _ => null
    };

    /// <summary>
    /// Of two bands, whichever is the more severe. A <c>null</c> on either side
    /// yields the other: &quot;no votes&quot; is not a vote for the safest band.
    /// </summary>
    public static string? Worst(string? a, string? b) =>
        a is null ? b : b is null ? a : Rank(a) <= Rank(b) ? a : b;

    /// <summary>
    /// The worst-first rank of a raw advise severity, by way of its band. An unrecognised
    /// severity ranks last (<see cref="Other"/>), so severities are always ordered the same way.
    /// </summary>
    public static int RankOfSeverity(string? severity) => Rank(Of(severity));
}

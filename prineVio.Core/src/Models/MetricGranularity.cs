using System.ComponentModel.DataAnnotations.Schema;

namespace prineVio.Core.Models;

/// <summary>
/// One selectable binning bucket for a single-server metrics dashboard.
///
/// Two shapes live side by side:
/// <list type="bullet">
///   <item><term>Fixed granularity</term><description>a bucket of a fixed span, e.g. "1 minute",
///         with the next bucket starting exactly when it ends.</description></item>
///   <item><term>Auto granularity</term><description>the selected window divided into an equal
///         number of buckets chosen for the window.</description></item>
/// </list>
/// </summary>
/// <param name="Key">Stable identifier sent to the query service.</param>
/// <param name="Label">Dropdown text shown to the operator.</param>
/// <param name="BucketSize">The span one bucket covers, or <see langword="null"/> for
/// <see cref="MetricGranularities.Auto"/>, which derives the span from the selected window instead.</param>
public sealed record MetricGranularity(
    [property: NotMapped] string Key,
    [property: NotMapped] string Label,
    TimeSpan? BucketSize);

/// <summary>
/// The named binning presets a time window divides into.
///
/// Exposed as an <see cref="IReadOnlyList{T}"/> rather than an enum so the dropdown and the query
/// service iterate the same source of truth. Order here is dropdown order.
/// </summary>
public static class MetricGranularities
{
    /// <summary>
    /// The most buckets one fixed-span query is allowed to return; a preset whose span would need
    /// more is widened instead.
    /// </summary>
    public const int MaxBuckets = 500;

    /// <summary>Key of <see cref="Auto"/>, the automatic-equal-division option.</summary>
    public const string AutoKey = "auto";

    /// <summary>Key of <see cref="OneHour"/>, the option long windows are steered to.</summary>
    public const string OneHourKey = "1h";

    /// <summary>
    /// The longest displayed window for which a sub-hour bucket is offered. Past this span the
    /// sub-hour options are removed from the picker.
    /// </summary>
    public static readonly TimeSpan SubHourMaxWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// The window span above which <see cref="Auto"/> resolves to <see cref="OneHour"/>.
    /// </summary>
    public static readonly TimeSpan HourDefaultWindowThreshold = TimeSpan.FromDays(2);

    /// <summary>Every option, in dropdown order.</summary>
    public static readonly IReadOnlyList<MetricGranularity> All =
    [
        new(AutoKey, "Auto", BucketSize: null),
        new("1m", "1 min", TimeSpan.FromMinutes(1)),
        new("5m", "5 min", TimeSpan.FromMinutes(5)),
        new("15m", "15 min", TimeSpan.FromMinutes(15)),
        new("30m", "30 min", TimeSpan.FromMinutes(30)),
        new(OneHourKey, "1 hour", TimeSpan.FromHours(1)),
        new("6h", "6 hours", TimeSpan.FromHours(6)),
        new("1d", "1 day", TimeSpan.FromDays(1)),
    ];

    /// <summary>Automatic equal division. Uses 15 buckets up to a 15-minute window, 30 up to one
    /// hour, 36 up to six hours, 48 up to a day, and 56 beyond.</summary>
    public static MetricGranularity Auto { get; } = All[0];

    /// <summary>The option long windows resolve to.</summary>
    public static MetricGranularity OneHour { get; } = All.First(g => g.Key == OneHourKey);

    /// <summary>True for a fixed span under one hour; false for Auto and every whole-hour-plus span.</summary>
    public static bool IsSubHour(MetricGranularity g) =>
        g.BucketSize is TimeSpan size && size < TimeSpan.FromHours(1);

    /// <summary>
    /// Looks a persisted key up to the option it names. An unrecognised key falls back to
    /// <see cref="Auto"/> rather than throwing; a missing or stale value is normal, not an error.
    /// </summary>
    /// <param name="key">A persisted <see cref="MetricGranularity.Key"/>, or <see langword="null"/>.</param>
    public static MetricGranularity ByKey(string? key) =>
        All.FirstOrDefault(g => string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Auto;

    /// <summary>
    /// Normalises a selection against the window it will bin: a selection that is unworkable for
    /// that window is replaced with <see cref="OneHour"/> rather than rejected.
    ///
    /// <list type="bullet">
    ///   <item><description>A sub-hour selection over a window longer than <see cref="SubHourMaxWindow"/>
    ///         becomes <see cref="OneHour"/>.</description></item>
    ///   <item><description><see cref="Auto"/> over a window longer than
    ///         <see cref="HourDefaultWindowThreshold"/> becomes <see cref="OneHour"/>.</description></item>
    /// </list>
    /// </summary>
    public static MetricGranularity Resolve(MetricGranularity selected, TimeSpan window)
    {
        // A sub-hour bucket is unworkable on a long window.
        if (window > SubHourMaxWindow && IsSubHour(selected))
        {
            // This check runs before the Auto one so that both outcomes are OneHour. Auto is never
            // sub-hour, so the order changes nothing today.
            return OneHour;
        }

        // Auto's equal division is the wrong default for a wide window.
        if (window > HourDefaultWindowThreshold && selected.Key == AutoKey)
        {
            // The comparison is by key, not by reference, so an Auto rebuilt from a persisted key
            // also resolves here.
            return OneHour;
        }

        // A fixed span of one hour or more always passes through unchanged. Any overflow past
        // MaxBuckets is handled by widening in BucketSecondsFor, not here.
        return selected;
    }

    /// <summary>
    /// The options the picker should actually offer for a window.
    ///
    /// Beyond <see cref="SubHourMaxWindow"/> the sub-hour spans are removed. The chosen option is
    /// always kept, because dropping the current selection would leave the dropdown pointing at nothing.
    /// </summary>
    public static IEnumerable<MetricGranularity> VisibleFor(TimeSpan window, MetricGranularity selected)
    {
        // This uses the same strict comparison as Resolve, so a window of exactly seven days still
        // lists the sub-hour options.
        var hideSubHour = window > SubHourMaxWindow;
        // Records compare by value, so an equal MetricGranularity built elsewhere also counts as
        // the selection and stays visible.
        return All.Where(g => !hideSubHour || !IsSubHour(g) || g == selected);
    }

    /// <summary>
    /// Seconds one bucket spans for a window under a preset.
    ///
    /// A fixed preset whose span would need more buckets than <see cref="MaxBuckets"/> is widened
    /// to the smallest whole multiple of its span that fits, so a query never returns a silently
    /// short series. Auto divides the window into <see cref="AutoBucketCount"/> equal buckets.
    /// </summary>
    public static int BucketSecondsFor(TimeSpan window, MetricGranularity selected)
    {
        // Resolving first means the widening below never sees a sub-hour span on a window past
        // SubHourMaxWindow, nor Auto on a window past HourDefaultWindowThreshold.
        var g = Resolve(selected, window);

        if (g.BucketSize is TimeSpan span)
        {
            // The floor of 1 guards the division below against a zero or sub-second span.
            // Fractional seconds are truncated.
            var seconds = Math.Max(1, (int)span.TotalSeconds);
            // A negative window counts as zero seconds, so it yields zero buckets and keeps the
            // fine span. Example: a 30-day window at 1h would need 720 buckets, but Resolve has
            // already turned any sub-hour choice into 1h. At 1h, 720 > 500, so the span becomes
            // 3600 * ceil(720/500) = 7200 seconds, giving 360 buckets.
            var count = (int)Math.Ceiling(Math.Max(0, window.TotalSeconds) / seconds);
            return count <= MaxBuckets
                ? seconds
                : seconds * (int)Math.Ceiling(count / (double)MaxBuckets);
        }

        // AutoBucketCount always returns at least 15, so this floor only protects future edits to
        // that table.
        var buckets = Math.Max(1, AutoBucketCount(window));
        // Integer truncation can leave a remainder, so BucketsFor may report one more bucket than
        // AutoBucketCount. Example: a 100-second window under Auto uses 15 buckets of 6 seconds,
        // and ceil(100/6) = 17. A window under 15 seconds still gets a 1-second bucket.
        return Math.Max(1, (int)(window.TotalSeconds / buckets));
    }

    /// <summary>Bucket count for a window under a resolved policy (derived -- see <see cref="BucketSecondsFor"/>).</summary>
    public static int BucketsFor(TimeSpan window, MetricGranularity selected)
    {
        var size = BucketSecondsFor(window, selected);
        // This counts from the same seconds BucketSecondsFor returns, so the two can't disagree.
        // An empty or negative window still reports one bucket.
        return Math.Max(1, (int)Math.Ceiling(Math.Max(0, window.TotalSeconds) / size));
    }

    /// <summary>Number of equal buckets <see cref="Auto"/> divides a window into.</summary>
    private static int AutoBucketCount(TimeSpan window) =>
        window <= TimeSpan.FromMinutes(15) ? 15
        : window <= TimeSpan.FromHours(1) ? 30
        : window <= TimeSpan.FromHours(6) ? 36
        : window <= TimeSpan.FromHours(24) ? 48
        : 56;
}

using System.Globalization;
using prineVio.Contracts;

namespace prineVio.Collector.Core.Sync;

/// <summary>
/// Pure decision core for the attribute pull-phase. Kept side-effect-free so the reconcile logic
/// is testable without a database or HTTP; callers execute the verdict against the local store.
/// </summary>
public static class SyncReconciler
{
    /// <summary>What to do about one server attribute delta, given the local row.</summary>
    public enum Decision
    {
        /// <summary>No local row (or no usable server value) — nothing to reconcile.</summary>
        Skip,

        /// <summary>The local capture wins: row is dirty and not older than the server's observation
        /// (or has no observation) → keep local.</summary>
        KeepLocal,

        /// <summary>Local already equals the server (raw or type-canonical) → leave it alone.</summary>
        NoChange,

        /// <summary>Adopt the server's value.</summary>
        AdoptServer,
    }

    /// <summary>Local attribute state the reconciler reads — mirrors the attributes row.</summary>
    public readonly record struct LocalRow(bool Exists, string? Value, string? Vtype, bool Dirty, DateTime Observed);

    /// <summary>The reconcile verdict for one server attribute delta.</summary>
    public static Decision Decide(LocalRow local, string? serverValue, string? serverVtype, DateTime serverObserved)
    {
        if (!local.Exists) return Decision.Skip;
        if (serverValue is null) return Decision.Skip;                 // no usable value — never create
        // A default local Observed means no local timestamp, so a dirty row always wins. On equal
        // timestamps local also wins.
        if (local.Dirty && (local.Observed == default || local.Observed >= serverObserved))
            return Decision.KeepLocal;                                 // capture wins ties + has-dirty-newer
        // A dirty row older than the server's observation skips the equality checks and always
        // adopts the server value.
        if (!local.Dirty)
        {
            // raw compare first; then type-canonical so formatting drift ("5" vs "5.0") isn't a change
            if (string.Equals(local.Value, serverValue, StringComparison.Ordinal)) return Decision.NoChange;
            if (string.Equals(Canon(local.Value, local.Vtype), Canon(serverValue, serverVtype), StringComparison.Ordinal))
                return Decision.NoChange;
        }
        return Decision.AdoptServer;
    }

    /// <summary>Canonical form used only for the Decide comparison (never persisted).</summary>
    private static string? Canon(string? value, string? vtype)
    {
        // Null and empty pass through unchanged, so two nulls compare equal while null and empty
        // do not.
        if (string.IsNullOrEmpty(value)) return value;
        switch (vtype)
        {
            case "int":
                return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                    ? l.ToString(CultureInfo.InvariantCulture) : value;
            case "double":
                // Decimal, not double, keeps parsing exact. Rounding to 10 places and dropping
                // trailing zeros makes "5", "5.0" and "5.00" all canonicalize to "5".
                return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    ? Math.Round(d, 10, MidpointRounding.AwayFromZero).ToString("0.############################", CultureInfo.InvariantCulture) : value;
            case "bool":
                return bool.TryParse(value, out var b) ? (b ? "true" : "false") : value;
            case "datetime":
                // Assume UTC; compare as millisecond-canonical UTC so sub-millisecond fraction
                // differences (e.g. 7 vs 3 fractional digits) don't count as a change.
                return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)
                    ? new DateTime(RoundTicksToMs(dt.Ticks), DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : value;
            default:
                return value; // string/json: raw only (handled by the NoChange raw compare first)
        }
    }

    /// <summary>Rounds ticks to whole milliseconds (round-half-up).</summary>
    private static long RoundTicksToMs(long ticks) => Math.Min((ticks + TimeSpan.TicksPerMillisecond / 2) / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, DateTime.MaxValue.Ticks);

    /// <summary>Server observation timestamp for an attribute delta (observedUtc, else lastUpdatedAtUtc).</summary>
    public static DateTime ServerObserved(ApiAttributeDto a) => a.ObservedUtc ?? a.LastUpdatedAtUtc ?? default;

    /// <summary>The value slot the cloud fills for an attribute: its string value if set, else the
    /// first typed value that is. Falls back to the JSON payload as a last resort.</summary>
    public static string? ServerValue(ApiAttributeDto a)
        => a.ValueString ?? a.ValueInt?.ToString(CultureInfo.InvariantCulture) ?? a.ValueLong?.ToString(CultureInfo.InvariantCulture)
           ?? a.ValueDecimal?.ToString(CultureInfo.InvariantCulture) ?? a.ValueBit?.ToString().ToLowerInvariant()
           ?? a.ValueDateTimeUtc?.ToString("O") ?? a.ValueJson;

    /// <summary>Declared value type of an attribute, for the canonical comparison (inferred from
    /// which value slot is populated).</summary>
    public static string InferVtype(ApiAttributeDto a)
        => a.ValueInt.HasValue || a.ValueLong.HasValue ? "int"
         : a.ValueDecimal.HasValue ? "double"
         : a.ValueBit.HasValue ? "bool"
         : a.ValueDateTimeUtc.HasValue ? "datetime"
         : a.ValueJson is not null ? "json"
         : "string";
}

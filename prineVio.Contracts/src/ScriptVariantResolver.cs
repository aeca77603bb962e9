using System.Globalization;
using System.Text.RegularExpressions;

namespace prineVio.Contracts;

/// <summary>Picks the SQL a connector script runs on one server and fills its placeholders.</summary>
public static partial class ScriptVariantResolver
{
    /// <summary>Looked back over on a script's first run when its placeholder names no minutes.</summary>
    public const int DefaultSinceLastRunMinutes = 60;

    /// <summary>
    /// The variant for the first of <paramref name="labels"/> (most specific first) that has one,
    /// else a variant without a server type, else the script's own SQL when it has no variants.
    /// Null when variants exist but none applies. With <paramref name="instanceAnchored"/> only the
    /// first label is tried. The SQL's placeholders are filled: <c>{top_n}</c> with
    /// <paramref name="topN"/>, and <c>{since_last_run}</c> or <c>{since_last_run:minutes}</c>
    /// with the last run's UTC time as a quoted literal (on a first run, that many minutes ago).
    /// </summary>
    public static string? GetSql(ConnectorScript script, IReadOnlyList<string> labels, int topN,
        DateTime? sinceLastRun, bool instanceAnchored)
    {
        var sql = script.Script;
        if (script.QueryVariants is { Count: > 0 } variants)
        {
            var tried = instanceAnchored ? labels.Take(1) : labels;
            sql = tried
                .Select(label => variants.FirstOrDefault(v => string.Equals(v.ServerType, label, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(v => v is not null)?.Query
                ?? variants.FirstOrDefault(v => string.IsNullOrWhiteSpace(v.ServerType))?.Query;
        }
        if (string.IsNullOrEmpty(sql)) return null;

        sql = sql.Replace("{top_n}", topN.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        return SinceLastRun().Replace(sql, m =>
        {
            var minutes = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : DefaultSinceLastRunMinutes;
            var since = sinceLastRun ?? DateTime.UtcNow.AddMinutes(-minutes);
            return "'" + since.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        });
    }

    [GeneratedRegex(@"\{since_last_run(?::(\d+))?\}", RegexOptions.IgnoreCase)]
    private static partial Regex SinceLastRun();
}

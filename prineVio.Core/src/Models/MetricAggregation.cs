namespace prineVio.Core.Models;

/// <summary>
/// Aggregation applied to a metric series — drives both the ALFA shape on disk
/// and the wizard's kind-panel UI. Matches <c>WatchProtect.AlfaDecompiler.PayloadKinds.Agg*</c>.
/// </summary>
public enum MetricAggregation
{
    /// <summary>
    /// Member names mirror the Agg payload kinds; renaming one breaks the match with the saved ALFA
    /// shape.
    /// </summary>
    Avg,
    Sum,
    Max
}

using System;
using System.Collections.Generic;

namespace prineVio.Core.Models;

/// <summary>
/// One pane's view of data that is usually streamed (Model 1, "Web interface
/// details"): <see cref="Rows"/> is
/// what the pane renders, <see cref="Total"/> is how many the server holds.
/// The pane derives its "showing N of M" footer and the "load more…"
/// affordance from the pair. NOT the tenant listing's keyset
/// cursor: these streams are
/// bounded and read oldest-first, so the server's truncation flag is the whole
/// contract and the count-only call can come free with the bound.
/// </summary>
public sealed record ResourcePane<T>(IReadOnlyList<T> Rows, int Total)
{
    /// <summary>The shared "nothing to render" pane.</summary>
    public static ResourcePane<T> Empty { get; } = new([], 0);

    /// <summary>Rows the server holds but this pane didn't fetch.</summary>
    public int Overflow => Math.Max(0, Total - Rows.Count);

    /// <summary>True when the pane should offer to fetch more.</summary>
    public bool HasMore => Overflow > 0;
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace prineVio.Checks.Usage;

/// <summary>
/// Pure scan: given CEL expression strings, extracts the distinct referenced attribute /
/// metric type ids via <see cref="CelInputRewriter.TryRewrite"/>'s name callbacks, which
/// resolve names through the caller-supplied lookups.
/// </summary>
public static class CelTypeReferenceExtractor
{
    /// <summary>Scans <paramref name="expressions"/> for referenced attribute / metric type ids.</summary>
    public static CelTypeReferences Extract(
        IEnumerable<string> expressions,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName)
    {
        ArgumentNullException.ThrowIfNull(expressions);
        ArgumentNullException.ThrowIfNull(attributeIdByName);
        ArgumentNullException.ThrowIfNull(metricIdByName);

        var attributeIds = new HashSet<int>();
        var metricIds = new HashSet<int>();
        var unresolved = new List<string>();

        foreach (var expr in expressions)
        {
            if (string.IsNullOrWhiteSpace(expr)) continue;

            // Extraction happens inside the name callbacks. Any id a callback resolves is recorded
            // even when TryRewrite then fails for the expression as a whole.
            if (!CelInputRewriter.TryRewrite(
                expr,
                name => Capture(attributeIds, attributeIdByName(name)),
                name => Capture(metricIds, metricIdByName(name)),
                out _,
                out var names))
            {
                // Unresolved names are collected only from expressions that failed to rewrite.
                foreach (var name in names)
                {
                    // Duplicates are compared case-insensitively, and the first spelling seen is
                    // the one kept.
                    if (!unresolved.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        unresolved.Add(name);
                    }
                }
            }
        }

        return new CelTypeReferences(attributeIds, metricIds, unresolved);
    }

    private static int? Capture(HashSet<int> sink, int? id)
    {
        if (id is int resolved) sink.Add(resolved);
        // The id is returned unchanged so that the rewriter still sees whether the name resolved.
        return id;
    }
}

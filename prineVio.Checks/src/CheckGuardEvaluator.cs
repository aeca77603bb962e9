using prineVio.Checks.Usage;

namespace prineVio.Checks;

/// <summary>
/// Decides whether a catalogue check applies to a given CMDB instance, from its
/// guard expression and the published inputs it can read.
/// </summary>
/// <remarks>
/// <para>
/// A guard is an ordinary condition expression over the same working set as the
/// check itself. Evaluating it is not a new capability: the guard is rewritten
/// like the check expression and evaluated against a context built the same way.
/// That one mechanism serves two callers with different needs.
/// </para>
/// <para>
/// The scan engine gets the read-allow-list first. A guard that names a type the
/// integration cannot read must not be evaluated against a partial context, so
/// <see cref="Decide"/> treats that as <see cref="GuardApplicability.Undecided"/>
/// and the engine reports the result as a skip rather than applying a check it
/// never checked. Evaluating the guard early is safe for that purpose because it
/// is a boolean over inputs that are about to be fetched anyway — it reads no
/// identity, no key material and no trace.
/// </para>
/// <para>
/// The local runner gets the same answer with <paramref name="onUndecided"/>
/// carrying the reason, because it cannot see who authorised the integration and
/// so cannot honour the allow-list itself.
/// </para>
/// <para>
/// Kept free of database and Azure dependencies: the caller supplies the
/// expression, the name resolution and the context.
/// </para>
/// </remarks>
public static class CheckGuardEvaluator
{
    /// <summary>
    /// Decides the guard for one instance.
    /// </summary>
    /// <param name="guardExpression">
    /// The CEL expression. Null, empty or whitespace means the check applies
    /// unconditionally.
    /// </param>
    /// <param name="attributeIdByName">Resolves an attribute type name to its id.</param>
    /// <param name="metricIdByName">Resolves a metric type name to its id.</param>
    /// <param name="buildContext">Builds the working-set dictionary the rewritten expression reads.</param>
    /// <param name="onUndecided">
    /// Receives a reason when the answer is <see cref="GuardApplicability.Undecided"/>,
    /// so a caller without an allow-list can surface it. May be null.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// A resolver or <paramref name="buildContext"/> is null.
    /// </exception>
    public static GuardApplicability Decide(string guardExpression,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName,
        IReadOnlySet<int> readableAttributeTypeIds,
        IReadOnlySet<int> readableMetricTypeIds,
        Func<IDictionary<string, object>> buildContext,
        Action<string, Exception>? onUndecided = null)
    {
        ArgumentNullException.ThrowIfNull(attributeIdByName);
        ArgumentNullException.ThrowIfNull(metricIdByName);
        ArgumentNullException.ThrowIfNull(buildContext);

        // A blank guard reads nothing, so it applies without extracting references or building the
        // context.
        if (string.IsNullOrWhiteSpace(guardExpression)) return GuardApplicability.Applies;

        // Names the catalogue cannot resolve make it impossible to know what the
        // guard reads, so neither evaluate nor silently decide.
        CelTypeReferences references = CelTypeReferenceExtractor.Extract([guardExpression], attributeIdByName, metricIdByName);
        if (references.UnresolvedNames.Count > 0)
        {
            // The exception argument is null here and in the other early exits because nothing
            // threw; only the catch below passes one.
            onUndecided?.Invoke(
                "it references a type name that is not in the catalogue: " + string.Join(", ", references.UnresolvedNames),
                null);
            return GuardApplicability.Undecided;
        }

        // Declared outside the try so the readability check further down runs outside the catch
        // and its exceptions are not turned into Undecided.
        bool verdict;
        try
        {
            // The rewriter resolves names in its own pass. If it still reports unresolved names,
            // the guard is not evaluated against a context that lacks them.
            if (!CelInputRewriter.TryRewrite(guardExpression, attributeIdByName, metricIdByName,
                    out string rewritten, out IReadOnlyList<string> unresolvedInReferences))
            {
                onUndecided?.Invoke(CelInputRewriter.DescribeUnresolved(unresolvedInReferences), null);
                return GuardApplicability.Undecided;
            }

            CelExpressionEvaluator evaluator = CelExpressionEvaluator.Instance;
            // buildContext runs only here, after both resolution checks pass. A blank, unresolved
            // or unrewritable guard never builds the working set.
            verdict = evaluator.Evaluate<bool>(evaluator.CompileCached(rewritten), buildContext());
        }
        catch (Exception ex)
        {
            // Any failure in rewriting, compiling, building the context or evaluating (a non-bool
            // result included) becomes Undecided with the exception attached. The null-argument
            // checks above sit outside the try and still throw.
            onUndecided?.Invoke("it could not be evaluated", ex);
            return GuardApplicability.Undecided;
        }
        // A true verdict is returned without looking at readability; only false is re-examined
        // below.
        if (verdict) return GuardApplicability.Applies;

        // `false` is only trustworthy when every input named by the guard was
        // present. If the expression ignores a missing input, or only the
        // missing one would have changed the answer (`!metric.x.latest`), a
        // `false` is indistinguishable from "inputs say no" and must not suppress
        // a check that would raise.
        //
        // OR is the trap: `a || b` evaluates true whenever `a` is present, so a
        // missing `b` vanishes without ever failing the expression. That means
        // this rule cannot ask the evaluator for the difference — a missing
        // input makes it false-positive, not fail. It has to ask directly.
        List<string> missing = [.. references.AttributeTypeIds.Where(id => !readableAttributeTypeIds.Contains(id)).Select(id => $"attribute type {id}"),
                                 .. references.MetricTypeIds.Where(id => !readableMetricTypeIds.Contains(id)).Select(id => $"metric type {id}")];
        if (missing.Count > 0)
        {
            onUndecided?.Invoke(
                "it evaluated false, but only because these values are not present: " + string.Join(", ", missing),
                null);
            return GuardApplicability.Undecided;
        }

        // Reached only when the guard evaluated false and every attribute and metric type it names
        // is readable.
        return GuardApplicability.DoesNotApply;
    }

    /// <summary>
    /// True when every attribute and metric type the guard references is one the
    /// integration may read.
    /// </summary>
    /// <remarks>
    /// A guard naming an unresolvable type table cannot be cleared this way, so
    /// it is reported as not clear. <see cref="Decide"/> produces the matching
    /// reason.
    /// </remarks>
    /// <exception cref="ArgumentNullException">A resolver is null.</exception>
    public static bool AllInputsReadable(string guardExpression,
        Func<string, int?> attributeIdByName,
        Func<string, int?> metricIdByName,
        IReadOnlySet<int> readableAttributeTypeIds,
        IReadOnlySet<int> readableMetricTypeIds)
    {
        ArgumentNullException.ThrowIfNull(attributeIdByName);
        ArgumentNullException.ThrowIfNull(metricIdByName);

        // Matches Decide, where a blank guard is Applies.
        if (string.IsNullOrWhiteSpace(guardExpression)) return true;

        CelTypeReferences references = CelTypeReferenceExtractor.Extract([guardExpression], attributeIdByName, metricIdByName);
        // Decide reports the unresolved names as its reason for Undecided.
        if (references.UnresolvedNames.Count > 0) return false;

        // All over an empty set is true, so a guard naming no attribute or metric type counts as
        // clear.
        return references.AttributeTypeIds.All(readableAttributeTypeIds.Contains)
               && references.MetricTypeIds.All(readableMetricTypeIds.Contains);
    }
}

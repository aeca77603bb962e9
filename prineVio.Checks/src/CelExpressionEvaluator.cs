using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using Cel;

namespace prineVio.Checks;

/// <summary>
/// Compiles and evaluates CEL expressions over a working-set dictionary (see
/// <see cref="ServerCheckContextBuilder"/>) with the CEL engine of the Cel package.
/// </summary>
public sealed class CelExpressionEvaluator
{
    private readonly CelEnvironment _environment = new([], string.Empty);
    private readonly ConcurrentDictionary<string, CelProgramDelegate> _compiled = new();

    public static CelExpressionEvaluator Instance { get; } = new();

    /// <summary>The compiled form of <paramref name="expression"/>, compiled once per text.</summary>
    public object CompileCached(string expression) => _compiled.GetOrAdd(expression, _environment.Compile);

    /// <summary>
    /// Evaluates a compiled expression; throws when it fails or gives no <typeparamref name="T"/>.
    /// </summary>
    public T Evaluate<T>(object compiled, IDictionary<string, object> context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var program = (CelProgramDelegate)compiled;
        // The engine finds no key with `in` in a map keyed by numbers (attrById, metricById),
        // so such maps are handed over keyed by the numbers' text, which both `in` and [id] find.
        var variables = context.ToDictionary(entry => entry.Key, entry => (object?)KeyedByText(entry.Value));
        object? result = program(variables);
        return result is T value
            ? value
            : throw new InvalidCastException($"The expression gave {result?.GetType().Name ?? "null"}, not {typeof(T).Name}.");
    }

    private static object KeyedByText(object value)
    {
        if (value is not IDictionary map || value is IDictionary<string, object>) return value;
        var keyed = new Dictionary<string, object>();
        for (IDictionaryEnumerator entry = map.GetEnumerator(); entry.MoveNext();)
            keyed[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)!] = entry.Value!;
        return keyed;
    }
}

using System.Globalization;

namespace prineVio.Checks;

/// <summary>
/// Reads the string and number literals a check's answer expression produces, for the callers
/// that need the finite set of values its outcomes can take before the store is read.
/// </summary>
/// <remarks>
/// <para>
/// A foundation query over an intrinsic attribute can return one database row per distinct value
/// of that attribute, so a check 120,000 labels wide names at most a few dozen values between
/// them. Pushing that set — rather than pushing a condition — keeps the filter small enough to
/// travel, and the remaining budget is left to the page key instead.
/// </para>
/// <para>
/// Only a literal that reaches a produced value is taken. One reached through a call argument
/// or an operand — <c>strings.all_in(entry, ['a', 'b'])</c>,
/// <c>metric.avg(cat) &gt; 5</c> — compares the input with it instead of producing it, and
/// contributes nothing: reading such a literal as a produced value would name a row the answer
/// can never emit, which a key narrowed to the push could never reach.
/// </para>
/// </remarks>
public static class CelResultLiterals
{
    /// <summary>The string results the expression can produce, in order of use.
    /// Empty when every produced value is computed rather than written.</summary>
    public static IReadOnlyList<string> Strings(string? expression)
    {
        var result = new List<string>();
        Scan(expression, onString: result.Add, onNumber: null);
        return result;
    }

    /// <summary>The number results the expression can produce, in order of use.
    /// Empty when every produced value is computed rather than written.</summary>
    public static IReadOnlyList<double> Numbers(string? expression)
    {
        var result = new List<double>();
        Scan(expression, onString: null, onNumber: result.Add);
        return result;
    }

    /// <summary>
    /// One pass over the expression, taking a literal only where a value is produced: at the
    /// start of the expression or of a conditional branch. A parenthesized group keeps the state
    /// of the token before it, so a call's arguments read as operands while a bare group such as
    /// <c>(a ? 1 : 2) + 3</c> keeps its branches.
    /// </summary>
    private static void Scan(string? expression, Action<string>? onString, Action<double>? onNumber)
    {
        // Whitespace alone produces nothing, just as an empty expression does.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return;
        }

        // null at the start of the expression, 'o' after an operand, ':' or '?' at the start of
        // a conditional branch.
        char? prev = null;
        var openers = new Stack<char?>();

        for (int i = 0; i < expression.Length; i++)
        {
            char c = expression[i];
            if (char.IsWhiteSpace(c))
            {
                continue;
            }

            // A literal is a result only at the start of the expression or straight after ? or :.
            // After ? it is the true branch, and after : the false branch.
            bool isResult = prev is null or ':' or '?';
            if (c is '"' or '\'')
            {
                // This scan treats backslashes as ordinary characters, so a literal containing an
                // escaped quote ends at that quote.
                int end = expression.IndexOf(c, i + 1);
                if (end < 0)
                {
                    // An unclosed quote stops the scan, keeping whatever literals were already
                    // collected.
                    return;
                }

                if (isResult)
                {
                    onString?.Invoke(expression[(i + 1)..end]);
                }

                prev = 'o';
                i = end;
                continue;
            }

            if (char.IsAsciiDigit(c))
            {
                int start = i;
                // Only digits and dots are read here. In 1e5 the e is scanned on the next pass as
                // an operand, so just 1 is taken.
                while (i + 1 < expression.Length && (char.IsAsciiDigit(expression[i + 1]) || expression[i + 1] == '.'))
                {
                    i++;
                }

                // A run that fails to parse, such as 1.2.3, still counts as an operand, so nothing
                // after it is taken as a result.
                if (isResult && double.TryParse(expression[start..(i + 1)], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    onNumber?.Invoke(number);
                }

                prev = 'o';
            }
            else if (c == '(')
            {
                // Saving the state before the parenthesis gives a call such as f( the operand
                // state, so its arguments are never taken. A bare group at a result position keeps
                // the result state for its first token.
                openers.Push(prev);
            }
            else if (c == ')')
            {
                // An unmatched closing parenthesis is treated as the end of an operand instead of
                // failing.
                prev = openers.Count > 0 ? openers.Pop() : 'o';
            }
            else if (c is ':' or '?')
            {
                prev = c;
            }
            else
            {
                prev = 'o';
            }
        }
    }
}

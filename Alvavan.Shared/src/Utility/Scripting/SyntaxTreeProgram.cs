/*
 * Compiles a small rule script directly into delegates without building a tree. Parser first
 * splits the whole text into tokens. Its recursive-descent methods then consume those tokens by
 * position, each returning a closure over a name-to-value lookup. Parse pairs a condition delegate
 * with a text delegate for each rule, and Run tries the pairs in order. NAMEs are checked against
 * the allowed set at parse time. Their values are only examined when Run is called, and a value of
 * the wrong kind throws InvalidOperationException there.
 */
namespace Alvavan.Shared.Utility.Scripting;

/// <summary>
/// A parsed naming script: a list of rules tried in order; the first whose condition holds gives
/// the text, and when none holds the text is empty.
/// <code>
/// script := rule*                     # starts a comment that runs to the end of the line
/// rule   := 'if' cond 'then' text | 'else' text
/// cond   := all ('or' all)*           all := one ('and' one)*
/// one    := 'not' one | '(' cond ')' | NAME       (a list NAME holds when it is not empty)
/// text   := part ('+' part)*          part := "string" | NAME | 'join' '(' NAME ',' "string" ')'
/// </code>
/// Keywords and names are matched ignoring case. A NAME must be one the caller knows.
/// </summary>
public sealed class SyntaxTreeProgram
{
    /// <summary>
    /// Both delegates take the caller's lookup, so a single parsed program can be run against
    /// different values.
    /// </summary>
    private readonly List<(Func<Func<string, object>, bool> Condition, Func<Func<string, object>, string> Text)> rules;

    private SyntaxTreeProgram(string rawScript, List<(Func<Func<string, object>, bool>, Func<Func<string, object>, string>)> rules)
    {
        RawScript = rawScript;
        this.rules = rules;
    }

    /// <summary>The script text the program was parsed from.</summary>
    public string RawScript { get; }

    /// <summary>Parses <paramref name="script"/>; throws <see cref="FormatException"/> with the line of the first fault.</summary>
    public static SyntaxTreeProgram Parse(string? script, IEnumerable<string> names)
    {
        // The set ignores case, but the name token keeps its spelling from the script, and valueOf
        // is called with that spelling.
        var parser = new Parser(script ?? string.Empty, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase));
        var rules = new List<(Func<Func<string, object>, bool>, Func<Func<string, object>, string>)>();
        while (!parser.AtEnd)
        {
            if (parser.Accept("else"))
            {
                // The condition of an else rule always holds, so Run never reaches any rule
                // written after it.
                rules.Add((_ => true, parser.Text()));
                continue;
            }
            parser.Expect("if");
            var condition = parser.Condition();
            parser.Expect("then");
            rules.Add((condition, parser.Text()));
        }
        return new SyntaxTreeProgram(script ?? string.Empty, rules);
    }

    /// <summary>The text of the first rule that holds, reading each NAME through <paramref name="valueOf"/>.</summary>
    public string Run(Func<string, object> valueOf)
    {
        // Rules are tried in script order, and only the text of the first match is built.
        foreach (var (condition, text) in rules)
        {
            if (condition(valueOf)) return text(valueOf);
        }
        // Reached when no rule holds, or when the script held no rules at all.
        return string.Empty;
    }

    private sealed class Parser
    {
        private static readonly string[] Keywords = { "if", "then", "else", "and", "or", "not", "join" };
        /// <summary>
        /// IsString marks a quoted token, so that a literal "and" is never taken for the keyword.
        /// </summary>
        private readonly List<(string Text, bool IsString, int Line)> tokens = new();
        private readonly HashSet<string> names;
        private int position;

        public Parser(string script, HashSet<string> names)
        {
            this.names = names;
            int line = 1;
            for (int i = 0; i < script.Length;)
            {
                char c = script[i];
                // The line is counted before whitespace is skipped, and a comment stops at the
                // newline without consuming it, so every newline is counted.
                if (c == '\n') line++;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '#')
                {
                    while (i < script.Length && script[i] != '\n') i++;
                    continue;
                }
                if (c == '"')
                {
                    // There are no escapes: the next quote closes the string. A string spanning
                    // lines is rejected, and the error gives the line where it opened.
                    int end = script.IndexOf('"', i + 1);
                    if (end < 0) throw Fault(line, "a string is not closed with \".");
                    string text = script.Substring(i + 1, end - i - 1);
                    if (text.Contains('\n')) throw Fault(line, "a string is not closed on its line.");
                    tokens.Add((text, true, line));
                    i = end + 1;
                    continue;
                }
                // Keywords and names are both read here; Accept and Name tell them apart later.
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < script.Length && (char.IsLetterOrDigit(script[i]) || script[i] == '_')) i++;
                    tokens.Add((script.Substring(start, i - start), false, line));
                    continue;
                }
                if ("()+,".IndexOf(c) < 0) throw Fault(line, $"'{c}' is not part of the language.");
                tokens.Add((c.ToString(), false, line));
                i++;
            }
        }

        public bool AtEnd => position >= tokens.Count;

        public bool Accept(string word)
        {
            // A string token never matches, whatever its text.
            if (AtEnd || tokens[position].IsString || !string.Equals(tokens[position].Text, word, StringComparison.OrdinalIgnoreCase)) return false;
            position++;
            return true;
        }

        public void Expect(string word)
        {
            if (!Accept(word)) throw Fault(Line, $"'{word}' expected, found {Found()}.");
        }

        /// <summary>
        /// "and" binds tighter than "or", and both fold to the left, so "a or b and c" means a ||
        /// (b &amp;&amp; c).
        /// </summary>
        public Func<Func<string, object>, bool> Condition()
        {
            var left = All();
            while (Accept("or"))
            {
                // The operands are copied into fresh locals. A closure that captured left would
                // see the reassigned value and call itself without end.
                var (a, b) = (left, All());
                left = v => a(v) || b(v);
            }
            return left;
        }

        public Func<Func<string, object>, string> Text()
        {
            var parts = new List<Func<Func<string, object>, string>> { Part() };
            while (Accept("+")) parts.Add(Part());
            return v => string.Concat(parts.Select(part => part(v)));
        }

        private Func<Func<string, object>, bool> All()
        {
            var left = One();
            while (Accept("and"))
            {
                var (a, b) = (left, One());
                left = v => a(v) && b(v);
            }
            return left;
        }

        private Func<Func<string, object>, bool> One()
        {
            if (Accept("not"))
            {
                var inner = One();
                return v => !inner(v);
            }
            if (Accept("("))
            {
                var inner = Condition();
                Expect(")");
                return inner;
            }
            string name = Name();
            // A bool is used as it is, a list holds when it is non-empty and a string holds when
            // it is not empty. Null and any other value count as false.
            return v => v(name) switch
            {
                bool flag => flag,
                IEnumerable<string> list => list.Any(),
                string text => text.Length > 0,
                _ => false,
            };
        }

        private Func<Func<string, object>, string> Part()
        {
            if (!AtEnd && tokens[position].IsString)
            {
                string literal = tokens[position++].Text;
                return _ => literal;
            }
            if (Accept("join"))
            {
                Expect("(");
                string list = Name();
                Expect(",");
                // The separator has to be a quoted string, not a name.
                if (AtEnd || !tokens[position].IsString) throw Fault(Line, $"a separator string expected, found {Found()}.");
                string separator = tokens[position++].Text;
                Expect(")");
                // Whether the name holds a list can be checked only when Run supplies the value.
                return v => v(list) is IEnumerable<string> items
                    ? string.Join(separator, items)
                    : throw new InvalidOperationException($"join needs a list, and {list} is not one.");
            }
            string name = Name();
            // Values that are neither strings nor lists are formatted with the invariant culture,
            // so 1.5 always gives "1.5".
            return v => v(name) switch
            {
                string text => text,
                IEnumerable<string> => throw new InvalidOperationException($"{name} is a list; write join({name}, \"_\")."),
                var other => Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            };
        }

        private string Name()
        {
            // A name has to be in the allowed set and must not be a keyword, even when the caller
            // lists that keyword as a name.
            if (AtEnd || tokens[position].IsString || !names.Contains(tokens[position].Text)
                || Keywords.Contains(tokens[position].Text, StringComparer.OrdinalIgnoreCase))
            {
                throw Fault(Line, $"a name ({string.Join(", ", names)}) expected, found {Found()}.");
            }
            return tokens[position++].Text;
        }

        private int Line => AtEnd ? (tokens.Count == 0 ? 1 : tokens[tokens.Count - 1].Line) : tokens[position].Line;

        private string Found() => AtEnd ? "the end of the script"
            : tokens[position].IsString ? $"\"{tokens[position].Text}\"" : $"'{tokens[position].Text}'";

        private static FormatException Fault(int line, string message) => new($"Line {line}: {message}");
    }
}

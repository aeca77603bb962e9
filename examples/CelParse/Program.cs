// Example host for Cel.Parser.Gen: lexes the CEL expression given as the argument with the Cel
// package's lexer, parses it with CELParser and prints the parse tree, one node a line (rules by
// their labelled alternative, tokens by their text), or each syntax error with its line and column.
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Cel.Parser.Gen;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: CelParse <expression>");
    return 2;
}
var errors = new SyntaxErrors();
var lexer = new Cel.Internal.CelLexer(new AntlrInputStream(args[0]));
lexer.RemoveErrorListeners();
lexer.AddErrorListener(errors);
var parser = new CELParser(new CommonTokenStream(lexer));
parser.RemoveErrorListeners();
parser.AddErrorListener(errors);
CELParser.StartContext tree = parser.start();
if (errors.Count > 0) return 1;
Print(tree, "");
return 0;

static void Print(IParseTree node, string indent)
{
    Console.WriteLine(indent + (node is ParserRuleContext rule ? rule.GetType().Name[..^"Context".Length] : node.GetText()));
    for (int i = 0; i < node.ChildCount; i++) Print(node.GetChild(i), indent + "  ");
}

/// <summary>Prints each lexer and parser error with its position and counts them.</summary>
sealed class SyntaxErrors : IAntlrErrorListener<int>, IAntlrErrorListener<IToken>
{
    public int Count { get; private set; }

    public void SyntaxError(TextWriter output, IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) =>
        Report(line, charPositionInLine, msg);

    public void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) =>
        Report(line, charPositionInLine, msg);

    private void Report(int line, int column, string msg)
    {
        Count++;
        Console.WriteLine($"syntax error at {line}:{column + 1}: {msg}");
    }
}

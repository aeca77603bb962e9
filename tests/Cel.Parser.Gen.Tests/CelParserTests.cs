/*
 * Drives the ANTLR-generated CEL parser directly. Text goes through an AntlrInputStream, the lexer
 * and a token stream into CELParser.start. The default error listeners are swapped for one that
 * records each syntax error as "line:column message". A valid expression is walked by a visitor
 * that implements every ICELVisitor method and records a label for each node, and the test checks
 * both those labels and the typed fields of the tree. A malformed expression only has to produce
 * at least one recorded error.
 */
using Antlr4.Runtime;
using Cel.Parser.Gen;
using Xunit;

namespace Cel.Parser.Gen.Tests;

public class CelParserTests
{
    private sealed class CollectingErrors : BaseErrorListener
    {
        /// <summary>
        /// Errors are collected rather than thrown, so a parse always returns a tree and the test
        /// inspects this list.
        /// </summary>
        public readonly List<string> Messages = new();

        public override void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol,
            int line, int charPositionInLine, string msg, RecognitionException e) =>
            Messages.Add($"{line}:{charPositionInLine} {msg}");
    }

    private static (CELParser.StartContext Tree, CollectingErrors Errors) Parse(string text)
    {
        var parser = new CELParser(new CommonTokenStream(new Cel.Internal.CelLexer(new AntlrInputStream(text))));
        var errors = new CollectingErrors();
        // Removing the default listeners first keeps errors off the console and leaves this
        // collector as the only listener.
        parser.RemoveErrorListeners();
        parser.AddErrorListener(errors);
        return (parser.start(), errors);
    }

    // Counts the labelled alternatives a visitor reaches, through ICELVisitor's dispatch.
    private sealed class Census : Antlr4.Runtime.Tree.AbstractParseTreeVisitor<int>, ICELVisitor<int>
    {
        public readonly List<string> Seen = new();
        /// <summary>
        /// Records the label and then calls VisitChildren, so the walk is pre-order over the whole
        /// subtree and every alternative below adds an entry. The int result is never used.
        /// </summary>
        private int Note(string what, Antlr4.Runtime.Tree.IRuleNode node) { Seen.Add(what); return VisitChildren(node); }
        public int VisitStart(CELParser.StartContext c) => Note("start", c);
        public int VisitExpr(CELParser.ExprContext c) => Note("expr", c);
        public int VisitConditionalOr(CELParser.ConditionalOrContext c) => Note("or", c);
        public int VisitConditionalAnd(CELParser.ConditionalAndContext c) => Note("and", c);
        public int VisitRelation(CELParser.RelationContext c) => Note("relation", c);
        public int VisitCalc(CELParser.CalcContext c) => Note("calc", c);
        public int VisitMemberExpr(CELParser.MemberExprContext c) => Note("memberExpr", c);
        public int VisitLogicalNot(CELParser.LogicalNotContext c) => Note("not", c);
        public int VisitNegate(CELParser.NegateContext c) => Note("negate", c);
        /// <summary>
        /// Selects and calls append the member name token, so metric.y is recorded as "select:y".
        /// </summary>
        public int VisitSelectOrCall(CELParser.SelectOrCallContext c) => Note("select:" + c.id.Text, c);
        public int VisitIndex(CELParser.IndexContext c) => Note("index", c);
        public int VisitCreateMessage(CELParser.CreateMessageContext c) => Note("message", c);
        public int VisitPrimaryExpr(CELParser.PrimaryExprContext c) => Note("primary", c);
        public int VisitIdentOrGlobalCall(CELParser.IdentOrGlobalCallContext c) => Note("ident:" + c.id.Text, c);
        public int VisitNested(CELParser.NestedContext c) => Note("nested", c);
        public int VisitCreateList(CELParser.CreateListContext c) => Note("list", c);
        public int VisitCreateStruct(CELParser.CreateStructContext c) => Note("struct", c);
        public int VisitConstantLiteral(CELParser.ConstantLiteralContext c) => Note("constant", c);
        public int VisitExprList(CELParser.ExprListContext c) => Note("exprList", c);
        public int VisitFieldInitializerList(CELParser.FieldInitializerListContext c) => Note("fields", c);
        public int VisitMapInitializerList(CELParser.MapInitializerListContext c) => Note("map", c);
        /// <summary>
        /// Literals append their source text, so 3 is recorded as "int:3", and a string literal
        /// keeps its quotes.
        /// </summary>
        public int VisitInt(CELParser.IntContext c) => Note("int:" + c.GetText(), c);
        public int VisitUint(CELParser.UintContext c) => Note("uint", c);
        public int VisitDouble(CELParser.DoubleContext c) => Note("double", c);
        public int VisitString(CELParser.StringContext c) => Note("string:" + c.GetText(), c);
        public int VisitBytes(CELParser.BytesContext c) => Note("bytes", c);
        public int VisitBoolTrue(CELParser.BoolTrueContext c) => Note("true", c);
        public int VisitBoolFalse(CELParser.BoolFalseContext c) => Note("false", c);
        public int VisitNull(CELParser.NullContext c) => Note("null", c);
    }

    [Fact]
    public void ParsesAnExpressionIntoItsTree()
    {
        var (tree, errors) = Parse("attr[\"x\"] > 3 && has(metric.y)");

        Assert.Empty(errors.Messages);
        var census = new Census();
        tree.Accept(census);
        Assert.Contains("and", census.Seen);
        Assert.Contains("index", census.Seen);
        Assert.Contains("ident:attr", census.Seen);
        Assert.Contains("string:\"x\"", census.Seen);
        Assert.Contains("int:3", census.Seen);
        Assert.Contains("ident:has", census.Seen);
        Assert.Contains("select:y", census.Seen);
        // The typed tree is checked as well, through the generated label fields rather than the
        // visitor.
        var and = tree.e.e.e;
        Assert.Single(and._e1);
        var relation = and.e;
        Assert.Equal(">", relation.op.Text);
    }

    [Fact]
    public void MalformedExpressionIsReportedToTheErrorListener()
    {
        // Both the missing operand after > and the stray ) are syntax errors. The test needs at
        // least one message, not a particular one.
        var (_, errors) = Parse("attr[\"x\"] > && )");

        Assert.NotEmpty(errors.Messages);
    }
}

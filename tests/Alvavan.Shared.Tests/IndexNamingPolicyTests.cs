/*
 * Runs IndexNamingPolicy end to end. A policy name, with an optional custom script, resolves to a
 * script, which is parsed into a program and run over the built-in sample indexes to produce
 * names. Other cases pin the parser's error messages with their script line, a text-list value
 * that fails only at run time, and how NameComplies reads a <description> placeholder.
 */
using Alvavan.Shared.Utility.IndexNaming;
using Xunit;

namespace Alvavan.Shared.Tests;

public class IndexNamingPolicyTests
{
    /// <summary>
    /// Maps each sample's label to the name the policy's program gives it, so a case can look up
    /// one sample by label.
    /// </summary>
    private static Dictionary<string, string> NamesOf(string? policy, string? customScript = null)
    {
        var program = IndexNamingPolicy.GetProgram(IndexNamingPolicy.GetScript(policy, customScript)!);
        return IndexNamingPolicy.SampleIndexes().ToDictionary(s => s.Label, s => IndexNamingPolicy.GenerateName(program, s.Facts));
    }

    [Fact]
    public void EachPolicyNamesTheSampleIndexes()
    {
        var first = NamesOf("IndexNameDefault1");
        Assert.Equal("PK_Orders", first["Primary key"]);
        Assert.Equal("UQ_Orders_OrderNumber", first["Unique constraint"]);
        Assert.Equal("IX_Orders_CustomerId", first["Non-clustered index with included columns"]);
        Assert.Equal("CCI_Orders", first["Clustered columnstore index"]);
        var second = NamesOf("IndexNameDefault2");
        Assert.Equal("IX_Orders_CustomerId_INC_TotalDue_Status", second["Non-clustered index with included columns"]);
        Assert.Equal("IX_Orders_CustomerId_OrderDate", second["Non-clustered index"]);
        // The blank policy gives an empty name to every sample.
        Assert.All(NamesOf("blank").Values, Assert.Empty);

        // The script names only non-unique, non-clustered indexes that have included columns. The
        // lower-case isuniqueindex parses alongside IsClusteredIndex. Samples that match no branch
        // get an empty name, and the # line adds no rule.
        var custom = NamesOf("custom", "if not (isuniqueindex or IsClusteredIndex) and IncludedColumns then TableName + \"_cover\"\n# rest unnamed");
        Assert.Equal("Orders_cover", custom["Non-clustered index with included columns"]);
        Assert.Equal("", custom["Non-clustered index"]);
        // An unknown policy name gives a null script and is not reported as known.
        Assert.Null(IndexNamingPolicy.GetScript("IndexNameDefault3", null));
        Assert.False(IndexNamingPolicy.IsKnownPolicy("IndexNameDefault3"));
    }

    [Theory]
    [InlineData("if IsPrimaryKey \"PK_\"", "Line 1: 'then' expected")]
    [InlineData("if IsPrimaryKey then \"PK_\"\nelse \"IX_\" + Schema", "Line 2: a name")]
    [InlineData("else \"IX_ + TableName", "Line 1: a string is not closed")]
    [InlineData("else join(TableName)", "Line 1: ',' expected")]
    [InlineData("if IsPrimaryKey then \"PK_\" - TableName", "Line 1: '-' is not part")]
    public void ABadScriptIsRefusedWithItsLine(string script, string message)
    {
        var fault = Assert.Throws<FormatException>(() => IndexNamingPolicy.ParseScript(script));
        Assert.StartsWith(message, fault.Message);
    }

    [Fact]
    public void ATextListOrJoinedStringFailsWhenRun()
    {
        var program = IndexNamingPolicy.ParseScript("else \"IX_\" + IndexedColumns");
        // This script parses. Adding a column list to a string only fails when GenerateName
        // evaluates it, even with default facts.
        Assert.Throws<InvalidOperationException>(() => IndexNamingPolicy.GenerateName(program, new IndexNamingFacts()));
    }

    [Theory]
    [InlineData("IX_Orders_CustomerId", "IX_Orders_CustomerId", true)]
    [InlineData("IX_Orders_Customer", "IX_Orders_CustomerId", false)]
    [InlineData("IX_Orders_ByCustomer", "IX_Orders_<description>", true)]
    [InlineData("IX_Orders_", "IX_Orders_<description>", false)]
    [InlineData("anything", "", true)]
    public void NameCompliesReadsTheDescriptionPlaceholder(string current, string expected, bool complies)
    {
        // A <description> placeholder matches any non-empty text after the fixed prefix. An empty
        // expected name accepts any current name.
        Assert.Equal(complies, IndexNamingPolicy.NameComplies(current, expected));
    }
}

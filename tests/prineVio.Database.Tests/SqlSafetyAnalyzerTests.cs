/*
 * Checks the static SQL analysis: which statements count as writes, when dynamic EXEC is flagged,
 * and that broken text yields parse errors.
 */
using Xunit;

namespace prineVio.Database.Tests;

public class SqlSafetyAnalyzerTests
{
    [Fact]
    public void A_plain_select_passes_and_a_write_is_refused()
    {
        // A call to a named procedure such as sp_who is neither a write nor dynamic EXEC.
        var select = SqlSafetyAnalyzer.AnalyzeStatic("SELECT name FROM sys.databases WHERE database_id > 4; EXEC sp_who;");
        Assert.Empty(select.ParseErrors);
        Assert.Empty(select.ModifyingStatementKinds);
        Assert.False(select.HasDynamicExec);

        var write = SqlSafetyAnalyzer.AnalyzeStatic("SELECT 1; DELETE FROM dbo.Orders WHERE id = 3; DROP TABLE dbo.Orders;");
        // The leading SELECT is not counted; DELETE and DROP are the two.
        Assert.Equal(2, write.ModifyingStatementKinds.Count);

        Assert.True(SqlSafetyAnalyzer.AnalyzeStatic("EXEC('DROP TABLE t')").HasDynamicExec);
        Assert.NotEmpty(SqlSafetyAnalyzer.AnalyzeStatic("SELEC FROM").ParseErrors);
        // OPENROWSET is listed among the refused kinds even inside a plain SELECT.
        Assert.Contains("OPENROWSET", SqlSafetyAnalyzer.AnalyzeStatic("SELECT * FROM OPENROWSET(BULK '/etc/passwd', SINGLE_CLOB) AS f").ModifyingStatementKinds);
    }
}

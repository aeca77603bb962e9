/*
 * Checks how finding snapshots and grouped counts become worklist rows, and how those rows are
 * filtered, segmented and summed up in headline text. Snapshots with the same key and scope fold
 * into one row. That row takes the worst severity's status, the number of snapshots and the
 * earlier time, and it carries a verb only when it needs action.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class FindingsTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Worklist_rows_fold_by_key_and_scope_worst_first_with_the_fallback_verb()
    {
        // The two Check:12 snapshots fold into one row with a count of 2. It takes the Critical
        // status (FixNow) and the earlier time T0 minus 2 hours, and the verb is trimmed to
        // "Shrink".
        var rows = ProblemRowPresenter.Build(
        [
            new FindingSnapshot("Check:12", "Log file too big", "medium", "db1", "Orders", T0),
            new FindingSnapshot("Check:12", "Log file too big", "Critical", "db1", "Orders", T0.AddHours(-2)),
            new FindingSnapshot("Check:7", "Info only", "Information", "db1", "Orders", T0),
        ], verbFor: key => key == "Check:12" ? "  Shrink " : null);

        Assert.Equal(2, rows.Count);
        Assert.Equal(new ProblemRow("Check:12", "Log file too big", FindingStatus.FixNow, 2, "db1", "Orders", T0.AddHours(-2), "Shrink"), rows[0]);
        // Healthy rows offer no action, so they carry no verb at all.
        Assert.Equal(FindingStatus.Healthy, rows[1].Status);
        Assert.Null(rows[1].ActionVerb);

        // The two groups share a check and scope, so they add up to 3 + 1 = 4 under the worse
        // band, High. Review is the verb given when no verb is supplied.
        var grouped = ProblemRowPresenter.FromGroupedCounts(
        [
            new ProblemGroupCount("Check", 5, 900, "Stale stats", "s1", "Sales", "Low", 3, T0, null),
            new ProblemGroupCount("Check", 5, 900, "Stale stats", "s1", "Sales", "High", 1, T0.AddDays(-1), "Old stats"),
        ]);
        var only = Assert.Single(grouped);
        Assert.Equal(("Check:5", "Stale stats", FindingStatus.FixNow, 4, "Review"), (only.CheckTypeKey, only.Title, only.Status, only.Count, only.ActionVerb));
        // The id is read only from a "Check:" key holding a non-negative number. A different
        // prefix or a negative number gives null.
        Assert.Equal(5, FindingSnapshots.CheckTypeIdIn(only.CheckTypeKey));
        Assert.Null(FindingSnapshots.CheckTypeIdIn("Log:5"));
        Assert.Null(FindingSnapshots.CheckTypeIdIn("Check:-1"));
    }

    [Fact]
    public void Band_filter_keeps_unrecognised_bands_and_segments_pick_their_status()
    {
        ProblemGroupCount G(string band) => new("Check", 1, 1, "t", null, "s", band, 1, T0, null);
        // Bands match regardless of case, and a band nobody recognises is kept rather than
        // filtered out.
        var kept = ProblemRowPresenter.InBands([G("Critical"), G("Low"), G("weird")], ["critical"]).Select(g => g.SeverityBand);
        Assert.Equal(["Critical", "weird"], kept);

        var rows = ProblemRowPresenter.Build(
        [
            new FindingSnapshot("a", "A", "Low", null, "x", T0),
            new FindingSnapshot("b", "B", "Error", null, "x", T0),
        ]);
        // Build orders rows worst first, so the Error row "b" comes first. Its presence makes
        // FixNow the default segment.
        Assert.Equal(ProblemSegment.FixNow, ProblemSummaryPresenter.DefaultSegment(rows));
        Assert.Equal("b", Assert.Single(ProblemSummaryPresenter.Filter(rows, ProblemSegment.FixNow)).CheckTypeKey);
        // With only the Low row left, the default segment becomes WorthWatching.
        Assert.Equal(ProblemSegment.WorthWatching, ProblemSummaryPresenter.DefaultSegment([rows[1]], [null]));
        // A single finding is worded in the singular.
        Assert.Equal("1 open finding", ProblemSummaryPresenter.EstateSummaryText(1, 1));
    }

    [Fact]
    public void Headline_words_the_counts_and_the_empty_fix_now_line_qualifies_by_coverage()
    {
        // When the coverage count is null, the sentence has no clause about what is not being
        // collected.
        Assert.Equal("2 things to fix now; 1 worth watching.", FindingsHeadline.Compose(2, 1, null));
        Assert.Equal("Nothing to fix; 3 things nobody is collecting.", FindingsHeadline.Compose(0, 0, 3));
        Assert.StartsWith("Nothing needs fixing in what we are collecting — but one thing", FindingsHeadline.EmptyFixNow(4, 1));
        Assert.Equal("Nothing needs fixing, and nothing is waiting to be watched.", FindingsHeadline.EmptyFixNow(0, 0));
        Assert.Equal("Nothing has been checked yet.", FindingsHeadline.NothingAtAll(null));
    }
}

/*
 * Checks ActivityStreamMerger, which pages several activity feeds as one list. Rows from readable
 * sources are merged newest first and the skip and take apply to the merged list. Sources that
 * could not be read are listed apart, and HasMore reports whether rows remain.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class ActivityTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Feeds_merge_newest_first_page_together_and_report_the_unreadable_ones()
    {
        var audit = new ActivitySourceResult(ActivitySource.Audit,
            [new(ActivitySource.Audit, 1, T0, "login"), new(ActivitySource.Audit, 2, T0.AddMinutes(-5), "logout")]);
        var log = new ActivitySourceResult(ActivitySource.Log,
            [new(ActivitySource.Log, 9, T0, "error"), new(ActivitySource.Log, 8, T0.AddMinutes(-1), "warn")], HasMore: true);
        var results = new[] { log, audit, ActivitySourceResult.Unreadable(ActivitySource.Change) };

        // Every source must supply skip plus take rows for the page to be cut from any mix, so 1 +
        // 3 gives 4. Negative inputs clamp to 0.
        Assert.Equal(4, ActivityStreamMerger.PerSourceTake(skip: 1, take: 3));
        Assert.Equal(0, ActivityStreamMerger.PerSourceTake(-5, -1));

        // login and error share time T0, and the expected page shows login ordered first. Skipping
        // one row therefore leaves error and then warn.
        var page = ActivityStreamMerger.Merge(results, skip: 1, take: 2);
        Assert.Equal(["error", "warn"], page.Rows.Select(r => r.What));
        // logout still lies past this page, and the log source was itself flagged with HasMore.
        Assert.True(page.HasMore);
        Assert.Equal([ActivitySource.Change], page.Unreadable);

        // A negative skip starts from the first row, and five rows requested from a two-row source
        // returns both without HasMore.
        var first = ActivityStreamMerger.Merge([audit], skip: -3, take: 5);
        Assert.Equal(["login", "logout"], first.Rows.Select(r => r.What));
        Assert.False(first.HasMore);
    }
}

/*
 * Checks ExpiryWarningCalculator and its presenters. Dates are turned into warning states with a
 * day count, and an item's expiry and service dates become warnings. These warnings are then
 * worded, rated and shaped into watch rows the same way everywhere.
 */
using prineVio.Core.Enums;
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class ExpiryTests
{
    /// <summary>
    /// "Now" is late in the day, which makes the count by whole calendar days visible.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 9, 23, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Due_dates_are_judged_by_whole_days_and_a_required_item_without_one_is_missing()
    {
        // The due date is only 9 hours away but falls on the next day, so it counts as 1 day and
        // is DueSoon.
        Assert.Equal((WarningState.DueSoon, 1), ExpiryWarningCalculator.EvaluateDate(new DateTime(2026, 3, 10, 8, 0, 0), false, Now));
        Assert.Equal((WarningState.DueSoon, 60), ExpiryWarningCalculator.EvaluateDate(Now.AddDays(60), false, Now));
        // The DueSoon window runs up to 60 days inclusive, and 61 days is Ok.
        Assert.Equal((WarningState.Ok, 61), ExpiryWarningCalculator.EvaluateDate(Now.AddDays(61), false, Now));
        Assert.Equal((WarningState.Expired, -2), ExpiryWarningCalculator.EvaluateDate(Now.AddDays(-2), false, Now));
        // With no date, a required item is MissingDate and an optional one is Ok, neither with a
        // day count.
        Assert.Equal((WarningState.MissingDate, (int?)null), ExpiryWarningCalculator.EvaluateDate(null, true, Now));
        Assert.Equal((WarningState.Ok, (int?)null), ExpiryWarningCalculator.EvaluateDate(null, false, Now));
    }

    [Fact]
    public void Warnings_are_listed_worded_and_rated_the_same_everywhere()
    {
        // The missing expiry on a required item yields an Expiry warning, and the service date 25
        // days past yields a Service warning, in that order.
        var warnings = ExpiryWarningCalculator.Evaluate(Guid.Empty, 7, "Extinguisher 3", "Extinguisher",
            expiryUtc: null, serviceDueUtc: Now.AddDays(-25), isRequiredSafetyItem: true, Now).ToList();

        Assert.Equal([WarningKind.Expiry, WarningKind.Service], warnings.Select(w => w.Kind));
        var missing = warnings[0];
        Assert.Equal(FindingStatus.FixNow, WarningPresenter.StatusOf(missing.State));
        Assert.Equal("No date", WarningPresenter.Label(missing));
        Assert.Equal("Expiry date is not set, so this cannot be checked.", WarningPresenter.Sentence(missing));
        Assert.Equal("Set a date", WarningPresenter.ActionVerb(missing));
        Assert.Equal("Expired 25d ago", WarningPresenter.Label(warnings[1]));
        // A warning in the Ok state has no sentence.
        Assert.Null(WarningPresenter.Sentence(missing with { State = WarningState.Ok }));
        Assert.Equal("2 components need attention — 1 out of date, 1 with no date set.", WarningPresenter.Headline(warnings));

        var row = WatchPresenter.FromWarning(warnings[1]);
        // The row id is "warning:", the warning kind and the item guid joined by colons.
        Assert.Equal(("warning:Service:" + Guid.Empty, "Extinguisher 3", FindingStatus.FixNow, "Replace"), (row.Id, row.Thing, row.Status, row.Verb));
        Assert.Equal("Extinguisher 3 was due for service on 12 February 2026.", row.Sentence);
    }
}

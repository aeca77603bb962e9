/*
 * Checks presenters that turn codes and numbers into wording and statuses for the user.
 * Maintenance-plan reason codes become sentences and a tone. SLA figures become a standing, a
 * sentence and a scope label. Alerts and problem rows are reshaped into the same finding-row shape
 * the watch window lists. T0 is a fixed UTC time, so no result depends on the clock.
 */
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class PresenterTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Maintenance_plan_explains_why_it_is_unavailable()
    {
        // Reasons are passed as strings; any code without its own wording gets the generic
        // sentence.
        Assert.StartsWith("Index maintenance is switched off", MaintenancePlanPresenter.DescribeUnavailable("MaintenanceDisabled"));
        Assert.StartsWith("We couldn't read the list of checks", MaintenancePlanPresenter.DescribeUnavailable("CatalogueUnresolved"));
        Assert.Equal("We couldn't work out this server's maintenance plan right now.", MaintenancePlanPresenter.DescribeUnavailable("other"));
        Assert.Equal(MaintenancePlanPresenter.Tone.Informational, MaintenancePlanPresenter.ToneOf("MaintenanceDisabled"));
    }

    [Fact]
    public void Sla_breaches_read_as_sentences_and_standings()
    {
        // The numbers are minutes. Against a 30-minute target, 60 is still WorthWatching and 61 is
        // FixNow.
        Assert.Equal(FindingStatus.WorthWatching, SlaBreachPresenter.StatusOf(60, 30, null));
        Assert.Equal(FindingStatus.FixNow, SlaBreachPresenter.StatusOf(61, 30, null));
        // Once a resolution time is given, the breach reads Healthy however long it took.
        Assert.Equal(FindingStatus.Healthy, SlaBreachPresenter.StatusOf(600, 30, T0));
        // A zero target never counts as badly missed.
        Assert.False(SlaBreachPresenter.IsBadlyMissed(5, 0));
        // 1,500 minutes is 1,440 + 60, so it reads "1d 1h"; 90 minutes reads "1h 30m".
        Assert.Equal("Took 1d 1h against a 1h 30m target — well past it.", SlaBreachPresenter.Sentence(1500, 90, null));
        // A resolved breach gets no sentence.
        Assert.Null(SlaBreachPresenter.Sentence(1500, 90, T0));
        Assert.Equal("All", SlaBreachPresenter.ScopeLabel(null));
        // A listed numeric code gets its label, an unlisted one stays as it is, and free text
        // passes through.
        Assert.Equal("High", SlaBreachPresenter.ScopeLabel("7202"));
        Assert.Equal("9999", SlaBreachPresenter.ScopeLabel("9999"));
        Assert.Equal("VIP", SlaBreachPresenter.ScopeLabel("VIP"));
    }

    [Fact]
    public void Watch_window_shapes_alerts_and_problems_as_finding_rows()
    {
        // The display name is blank, so the alert type name is used both as the label and in the
        // sentence.
        var firing = new WebAlert
        {
            AlertTypeName = "cpu_high", DisplayName = " ", ResourceName = "sql01", Severity = "Critical",
            IsActive = true, FirstActiveUtc = T0, LastActiveUtc = T0.AddHours(1), Operator = ">",
        };
        // An active Critical alert becomes FixNow with a primary action, and Since is its first
        // active time.
        var row = WatchPresenter.FromAlert(firing, verb: "Investigate");
        Assert.Equal((FindingStatus.FixNow, "cpu_high", "cpu_high is firing on sql01.", (DateTime?)T0, "Investigate", RowActionShape.Primary),
            (row.Status, row.Thing, row.Sentence, row.Since, row.Verb, row.Action));

        // An inactive alert is Healthy, and its sentence, verb and action are dropped even though
        // a verb was passed.
        var cleared = WatchPresenter.FromAlert(new WebAlert { AlertTypeName = "cpu_high", Severity = "Critical", LastActiveUtc = T0, Operator = ">" }, verb: "Investigate");
        Assert.Equal((FindingStatus.Healthy, (string?)null, (string?)null, RowActionShape.None), (cleared.Status, cleared.Sentence, cleared.Verb, cleared.Action));

        // FromProblem joins the check key and scope into the row id and turns the count of 2 into
        // "2 open findings"; a WorthWatching problem gets a secondary action.
        var problem = new ProblemRow("Check:3", "Backups missing", FindingStatus.WorthWatching, 2, "db1", "Orders", T0, "Schedule");
        var fromProblem = WatchPresenter.FromProblem(problem);
        Assert.Equal(("Check:3:db1", "Orders", "2 open findings", "Schedule", RowActionShape.Secondary),
            (fromProblem.Id, fromProblem.TypeName, fromProblem.SinceDetail, fromProblem.Verb, fromProblem.Action));
    }
}

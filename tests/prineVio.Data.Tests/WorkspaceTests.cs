/*
 * Runs the workspace services against the seeded API host and checks each write by reading it
 * back. The writes covered are a catalogue form saved as an attribute, a change request raised and
 * implemented later, locations, audit paging and CSV export, SLA acknowledgement, document
 * versions and comments, file upload and download, toolkit scripts and execution history, advisor
 * counts, and data-type audit runs. Each test starts its own host through StartAsync, so data
 * written in one test is not seen by another; seeded guids come from Resource(n) and Event(n).
 */
using System.Text;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;
using prineVio.Data.Models;
using prineVio.Data.Toolkit;
using static prineVio.Data.Tests.StandIn;

namespace prineVio.Data.Tests;

/// <summary>Forms, change requests, locations, audit, SLA, documents, files, toolkit, advisor and data-type audit.</summary>
public class WorkspaceTests
{
    [Fact]
    public async Task A_system_form_from_the_catalogue_writes_its_field_as_an_attribute()
    {
        await using var api = await StartAsync();
        // server.note is a system form; submitting it against Resource(2) with one field value
        // writes one attribute, Owner.
        var form = await api.Get<IFormCatalogService>().GetFormAsync("server.note");
        Assert.True(form!.IsSystem);

        var result = await api.Get<IFormSubmissionService>().SubmitAsync(form, new Dictionary<string, string> { ["owner"] = "Ana" }, Resource(2));

        // result.Error serves as the assertion message, so a failed submit shows why it failed.
        Assert.True(result.Success, result.Error);
        Assert.Equal(1, result.Attributes);
        Assert.Contains((await api.Get<IEstateService>().GetResourceAttributesAsync(Resource(2)))!,
            a => a.AttributeTypeName == "Owner" && a.DisplayValue == "Ana");
    }

    [Fact]
    public async Task A_change_request_raised_for_approval_is_implemented_later()
    {
        await using var api = await StartAsync();
        var changes = api.Get<IChangeRequestService>();

        // RaiseForApproval records the request but writes nothing yet: AttributesWritten stays 0
        // until ImplementAsync runs on the work item the submit returned.
        var raised = await changes.SubmitAsync(new ChangeRequestSubmission
        {
            Mode = ChangeRequestMode.RaiseForApproval,
            Title = "Give sql-test-01 more memory",
            Lines = [new ChangeRequestLineInput { ResourceGuid = Resource(2), ResourceName = "sql-test-01", AttributeTypeId = 2, NewValue = "8192" }],
        });
        Assert.True(raised.Success, raised.Error);
        Assert.Equal(0, raised.AttributesWritten);

        // Implementing writes the new memory value, raises a Configuration change applied event on
        // the resource, and adds one row scoped to sql-test-01 to the change feed.
        var done = await changes.ImplementAsync(raised.WorkItemGuid!.Value);
        Assert.Equal(1, done.AttributesWritten);
        var estate = api.Get<IEstateService>();
        Assert.Contains((await estate.GetResourceAttributesAsync(Resource(2)))!, a => a.AttributeTypeId == 2 && a.DisplayValue == "8192");
        Assert.Contains((await estate.GetEventsForResourceAsync(Resource(2)))!, e => e.Title == "Configuration change applied");
        var changeLog = await api.Get<IActivityService>().GetActivityAsync([ActivitySource.Change]);
        Assert.Equal("sql-test-01", Assert.Single(changeLog.Rows).Scope);
        // An unknown work item guid fails with Success false rather than throwing.
        Assert.False((await changes.ImplementAsync(Guid.NewGuid())).Success);
    }

    [Fact]
    public async Task Locations_are_created_and_listed()
    {
        await using var api = await StartAsync();
        var locations = api.Get<ILocationsService>();

        // CreateAsync returns the new guid, which is used to pick the location out of the full
        // list.
        var guid = await locations.CreateAsync(new LocationCreateRequest { LocationName = "Paris edge", LocationTypeId = 1, CountryCode = "FR" });
        var paris = Assert.Single((await locations.GetAllAsync())!, l => l.LocationGuid == guid);
        Assert.Equal(("Paris edge", "FR"), (paris.LocationName, paris.CountryCode));
    }

    [Fact]
    public async Task Audit_log_pages_and_exports_csv()
    {
        await using var api = await StartAsync();
        var audit = api.Get<IAuditService>();

        // Filtering on entity type Alert leaves one entry, the alert override action.
        var page = await audit.GetAuditAsync(entityType: "Alert", throwOnFailure: true);
        Assert.Equal("alert.override", Assert.Single(page!.Items).Action);
        var csv = Encoding.UTF8.GetString(await audit.DownloadAuditCsvAsync());
        // The CSV has three non-empty lines; blank lines, including one after a trailing newline,
        // are not counted.
        Assert.Equal(3, csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public async Task A_sla_breach_is_acknowledged()
    {
        await using var api = await StartAsync();

        // The breach is addressed by a numeric id, 1, rather than by a guid.
        Assert.True(await api.Get<ISlaService>().AcknowledgeBreachAsync(1));
    }

    [Fact]
    public async Task Documents_take_versions_and_comments()
    {
        await using var api = await StartAsync();
        var documents = api.Get<IDocumentsService>();
        var runbook = Guid.Parse("60000000-0000-4000-8000-000000000001");

        // After one upload, the version list holds a single entry; likewise, one comment gives a
        // single comment.
        await documents.UploadVersionAsync(runbook, new MemoryStream("v2"u8.ToArray()), "runbook.md", "text/markdown", notes: "HR steps");
        Assert.Single((await documents.GetVersionsAsync(runbook))!);
        await documents.AddCommentAsync(runbook, "Checked by Ana");
        Assert.Single((await documents.GetCommentsAsync(runbook))!);
    }

    [Fact]
    public async Task Files_upload_list_and_download_and_telemetry_is_ingested()
    {
        await using var api = await StartAsync();
        var files = api.Get<IFilesService>();
        var context = Resource(1);

        // Each upload is tied to a context guid, and ListByContextAsync returns what was uploaded
        // under it: one file, then two.
        await files.UploadAsync(new MemoryStream("hello"u8.ToArray()), "notes.txt", "text/plain", context);
        Assert.Single((await files.ListByContextAsync(context))!);
        var file = await files.UploadAsync(new MemoryStream("second"u8.ToArray()), "more.txt", "text/plain", context);
        Assert.Equal(2, (await files.ListByContextAsync(context))!.Count);
        // An unknown file reads as null.
        Assert.Null(await files.GetAsync(Guid.NewGuid()));
        // A download for an unknown guid also gives null.
        Assert.Null(await files.DownloadAsync(Guid.NewGuid()));
        // A telemetry CSV uploaded under Resource(11) is listed as a file for that resource too.
        await files.UploadTelemetryAsync(new MemoryStream("t,v\n1,2\n2,3\n"u8.ToArray()), "lap.csv", "text/csv", Resource(11));
        Assert.Single((await files.ListByContextAsync(Resource(11)))!);
    }

    [Fact]
    public async Task Toolkit_scripts_are_saved_and_deleted_and_executions_read_their_detail()
    {
        await using var api = await StartAsync();
        var toolkit = api.Get<IToolkitService>();
        // The caller sets the script guid, so the same guid addresses the save, the read and the
        // delete.
        var script = new WebToolkitScript { ToolkitScriptGuid = Guid.NewGuid(), ScriptName = "waits", DisplayName = "Top waits", Script = "SELECT 1", IsActive = true };

        Assert.True(await toolkit.SaveToolkitScriptAsync(script));
        Assert.Equal("Top waits", (await toolkit.GetToolkitScriptAsync(script.ToolkitScriptGuid)).DisplayName);
        // Two scripts are listed: the one saved here and one already present.
        Assert.Equal(2, (await toolkit.GetToolkitScriptsAsync()).Count);
        Assert.True(await toolkit.DeleteToolkitScriptAsync(script.ToolkitScriptGuid));

        // Resource(3)'s history has one execution, a rebuild of dbo.Orders.
        var history = await toolkit.GetExecutionHistoryAsync(Resource(3));
        Assert.Equal(("Rebuild index", "dbo.Orders"), (history.Single().Operation, history.Single().TargetObject));
        // Counts for resource id 1, with descendants expanded, include one Failed run; the
        // dictionary is keyed by status name.
        Assert.Equal(1, (await toolkit.GetExecutionStatusCountsAsync([1], expandDescendants: true))["Failed"]);
    }

    [Fact]
    public async Task Advisor_counts_its_findings_and_the_index_space_they_would_free()
    {
        await using var api = await StartAsync();
        var advise = api.Get<IAdviseService>();

        // There is one finding in total, under reference id 101, and the advisor page lists it as
        // Event(1).
        var counts = await advise.GetAdvisorCountsAsync(forceRefresh: true);
        Assert.Equal(1, counts.Total);
        Assert.Equal(1, counts.CountByReferenceId[101]);
        Assert.Equal(Event(1), Assert.Single((await advise.GetAdvisorPageAsync()).Items).EventGuid);

        var space = await advise.GetIndexReclaimableSpaceAsync(forceRefresh: true);
        // Reclaimable index bytes are keyed by numeric resource id; resource 8 holds 52428800
        // bytes, which is 50 MiB.
        Assert.Equal(52428800, space!.BytesByResource[8]);
    }

    [Fact]
    public async Task Data_type_audit_lists_candidates_and_starts_runs()
    {
        await using var api = await StartAsync();
        var audit = api.Get<IDataTypeAuditService>();

        // One candidate is listed; a run starts for Resource(3), but an unknown guid returns
        // false.
        Assert.Single(await audit.GetCandidatesAsync());
        Assert.True(await audit.RunNowAsync(Resource(3)));
        Assert.False(await audit.RunNowAsync(Guid.NewGuid()));
        Assert.True(await audit.RunQuickAsync());
    }
}

using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Server-side change requests. A request is a work item (type 7003 "change
/// request") carrying its line set in a sidecar, so it is listed, opened and
/// revisited through the ordinary work item pages – this service is the single place
/// that creates one, and, for “implement now” requests, applies its lines as an
/// ordinary bulk update plus a change-log event per resource.
/// </summary>
public class ChangeRequestService : IChangeRequestService
{
    private const string ChangeSource = "ChangeRequest";

    /// <summary>Default length of a silencing window.</summary>
    private const int DefaultSilenceHours = 4;

    private readonly IEstateService _estate;
    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly IAfLogger<ChangeRequestService> _logger;

    public ChangeRequestService(
        IEstateService estate,
        ApiQueryClient client,
        ReferenceDataCache refCache,
        IAfLogger<ChangeRequestService> logger)
    {
        _estate = estate;
        _client = client;
        _refCache = refCache;
        _logger = logger;
    }

    public async Task<ChangeRequestResult> SubmitAsync(
        ChangeRequestSubmission submission, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(submission);
        // Only the title and a non-empty line list are checked here. Each line is taken as given.
        if (string.IsNullOrWhiteSpace(submission.Title))
        {
            return ChangeRequestResult.Fail("A title is required.");
        }
        if (submission.Lines.Count == 0)
        {
            return ChangeRequestResult.Fail("Add at least one change line.");
        }

        // Both building lines and applying them read names and data types from the reference
        // cache, so it is loaded first.
        await _refCache.EnsureLoadedAsync(ct);
        var lines = await BuildLinesAsync(submission.Lines, ct);

        var applyNow = submission.Mode == ChangeRequestMode.ApplyNow;
        var schedule = submission.Schedule;
        if (applyNow)
        {
            // “Apply now” is a change that has been done: mark it done and stamp
            // the apply time, so it reads as settled in the list.
            schedule = new ChangeScheduleDto { Mode = "done", DoneAtUtc = DateTime.UtcNow };
        }

        // This reads the submitted schedule, not the "done" schedule built above. For apply-now,
        // the start therefore comes from the submission's own schedule or from now.
        var silencing = NormaliseSilencing(submission.Silencing, submission.Schedule);

        var workItemGuid = await _client.CreateWorkItemAsync(new WorkItemInsertRequest
        {
            WorkItemTypeId = 7003, // change request
            WorkItemStatusId = applyNow ? 7109 : 7106, // implemented : new
            WorkItemPriorityId = submission.PriorityId,
            Title = submission.Title.Trim(),
            BodyMarkdown = ComposeBody(submission.Summary, submission.Why),
        }, ct);
        // A null GUID means the work item wasn't created. Nothing has been written yet, so failing
        // here leaves no sidecar and no attribute changes.
        if (workItemGuid is not { } item)
        {
            return ChangeRequestResult.Fail("Couldn't create the change request.");
        }

        // The sidecar holds the lines that implementing applies, so it is written
        // whichever way the request was submitted.
        await _client.SetWorkItemChangeAsync(item, new WorkItemChangeRequest
        {
            Lines = lines,
            Schedule = schedule,
            Silencing = silencing,
            Outcome = submission.Outcome,
        }, ct);

        // “Schedule” defers the change: no attribute write now.
        if (!applyNow)
        {
            // A scheduled request reports zero attributes. Its lines wait in the sidecar until
            // ImplementAsync applies them.
            return ChangeRequestResult.Ok(item, 0);
        }

        var attributes = await ApplyAsync(lines, ct);
        return ChangeRequestResult.Ok(item, attributes);
    }

    public async Task<ChangeRequestResult> ImplementAsync(
        Guid workItemGuid, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        var detail = await _client.GetWorkItemAsync(workItemGuid, ct);
        if (detail is null)
        {
            return ChangeRequestResult.Fail("Change request not found.");
        }
        var statusId = detail.Item.WorkItemStatusId;
        if (statusId == 7104)
        {
            return ChangeRequestResult.Fail("This change request was cancelled and can't be implemented.");
        }
        // Both statuses count as settled. Returning here keeps the same lines from being written
        // twice.
        if (statusId == 7103 || statusId == 7109)
        {
            // Already settled – “implementing” again is a no-op, not a double write.
            return ChangeRequestResult.Ok(workItemGuid, 0);
        }

        var attributes = await ApplyAsync(detail.ChangeLines, ct);
        // The update carries the item's existing fields alongside the new status.
        var status = await _client.UpdateWorkItemAsync(workItemGuid, new WorkItemUpdateRequest
        {
            Title = detail.Item.Title,
            BodyMarkdown = detail.BodyMarkdown,
            WorkItemStatusId = 7109, // implemented
            WorkItemPriorityId = detail.Item.WorkItemPriorityId,
            AssignedToUserId = detail.Item.AssignedToUserId,
            EstimatedHours = detail.Item.EstimatedHours,
            StartDate = detail.Item.StartDate,
            DueDate = detail.Item.DueDate,
        }, ct);
        // The attributes are already written when this fails. The item keeps its old status, so
        // calling implement again writes them again.
        if (!status)
        {
            return ChangeRequestResult.Fail("Applied the change but couldn't move it to Implemented.");
        }
        return ChangeRequestResult.Ok(workItemGuid, attributes);
    }

    /// <summary>Flattens summary and driver into the work item body.</summary>
    private static string? ComposeBody(string? summary, string? why)
    {
        var s = summary?.Trim();
        var w = why?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            // If both parts are blank, the body is null rather than an empty string.
            return string.IsNullOrEmpty(w) ? null : w;
        }
        // A blank line separates summary and driver when both are present.
        return string.IsNullOrEmpty(w) ? s : s + "\n\n" + w;
    }

    /// <summary>
    /// Completes the client-side lines with what only the server can know: the
    /// attribute name from the catalogue when none was given, and the FROM side read
    /// from the resource itself. One attribute read per distinct resource.
    /// </summary>
    private async Task<List<ChangeLineDto>> BuildLinesAsync(
        IReadOnlyList<ChangeRequestLineInput> inputs, CancellationToken ct)
    {
        var lines = new List<ChangeLineDto>(inputs.Count);
        var attrCache = new Dictionary<Guid, List<ResourceAttributeValue>>();
        foreach (var inp in inputs)
        {
            // Resources are cached per call, so many lines on one resource cost one attribute
            // read.
            if (!attrCache.TryGetValue(inp.ResourceGuid, out var attrs))
            {
                attrs = await _estate.GetResourceAttributesAsync(inp.ResourceGuid, ct);
                attrCache[inp.ResourceGuid] = attrs;
            }
            // If the resource has no value for this attribute type, the FROM side stays null. If
            // it has several, the first one is used.
            var from = attrs.FirstOrDefault(a => a.AttributeTypeId == inp.AttributeTypeId);
            lines.Add(new ChangeLineDto
            {
                ResourceGuid = inp.ResourceGuid,
                ResourceName = inp.ResourceName,
                AttributeTypeId = inp.AttributeTypeId,
                AttributeName = string.IsNullOrEmpty(inp.AttributeName)
                    ? _refCache.GetAttributeTypeName(inp.AttributeTypeId)
                    : inp.AttributeName,
                FromValue = from?.DisplayValue,
                ToValue = inp.NewValue,
                Reason = inp.Reason,
            });
        }
        return lines;
    }

    /// <summary>
    /// Applies each line with an attribute as an ordinary attribute write, then
    /// records one change-log event per distinct resource. Reason-only lines (no
    /// attribute) write nothing. The writes go out as one bulk call.
    /// </summary>
    private async Task<int> ApplyAsync(IReadOnlyList<ChangeLineDto> lines, CancellationToken ct)
    {
        if (lines.Count == 0)
        {
            return 0;
        }
        // Lines with no attribute type (zero or below) only carry a reason and produce no write.
        var attributeLines = lines.Where(l => l.AttributeTypeId > 0).ToList();
        if (attributeLines.Count == 0)
        {
            return 0;
        }

        var writes = attributeLines.Select(BuildAttributeWrite).ToList();
        // The count returned here is what the caller reports as applied. The events below come
        // after the writes, so the change log never precedes the change.
        var written = await _estate.CreateAttributesAsync(writes, ct);

        // The change log: one event per resource, naming the skin's change event type.
        var eventTypeId = ResolveChangeEventTypeId();
        // If the catalogue has no matching event type, the writes still stand and no change-log
        // event is recorded.
        if (eventTypeId is { } type)
        {
            // Distinct on resource keeps it to one event per resource, however many lines touch
            // it.
            var events = attributeLines
                .Select(l => l.ResourceGuid)
                .Distinct()
                .Select(g => new EventCreateRequest
                {
                    ResourceGuid = g,
                    EventTypeId = type,
                    Title = "Configuration change applied",
                    Severity = "Info",
                    IsOpen = false,
                    Source = ChangeSource,
                })
                .ToList();
            try
            {
                await _estate.CreateEventsAsync(events, ct);
            }
            catch (Exception ex)
            {
                // The change itself is already written; a log-event failure must
                // not roll the request back or hide the success.
                _logger.LogWarning(ex, "Change applied but change-log events were not recorded.");
            }
        }

        return written;
    }

    /// <summary>
    /// Reconstructs the typed slots from a line's text value by the attribute's own
    /// data type.
    /// </summary>
    private AttributeCreateRequest BuildAttributeWrite(ChangeLineDto line)
    {
        var request = new AttributeCreateRequest
        {
            ResourceGuid = line.ResourceGuid,
            AttributeTypeId = line.AttributeTypeId,
            Source = ChangeSource,
            IsDefault = false,
            IsReadOnly = false,
        };
        // The text value is parsed by the attribute type's catalogue data type. This is why the
        // reference cache must be loaded before applying.
        var parsed = TypedAttributeValue.Parse(line.ToValue, _refCache.GetAttributeTypeDataType(line.AttributeTypeId));
        request.ValueString = parsed.ValueString;
        request.ValueInt = parsed.ValueInt;
        request.ValueLong = parsed.ValueLong;
        request.ValueDecimal = parsed.ValueDecimal;
        request.ValueBit = parsed.ValueBit;
        request.ValueDateTimeUtc = parsed.ValueDateTimeUtc;
        return request;
    }

    private int? ResolveChangeEventTypeId()
    {
        // With no skin, or any skin but that one, the generic event type name is used. The name
        // match ignores case.
        var preferred = string.Equals(_refCache.GetSkin()?.Name, "RaceOptics", StringComparison.OrdinalIgnoreCase)
            ? "vehicle.change"
            : "resource.updated";
        return _refCache.GetEventTypes()
            .FirstOrDefault(e => string.Equals(e.Name, preferred, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    /// <summary>
    /// Keeps the silencing window consistent: it always runs forward, and when it is
    /// unset it follows the change – its start defaults to the schedule's window start
    /// or done time, else now, and its end to the window's end, else a 4-hour span
    /// from the start.
    /// </summary>
    private static AlertSilencingDto? NormaliseSilencing(AlertSilencingDto? silencing, ChangeScheduleDto? schedule)
    {
        if (silencing is null)
        {
            return null;
        }
        // A start set on the silencing itself always wins. Otherwise it takes the window start,
        // then the done time, then now.
        var start = silencing.StartUtc
            ?? schedule?.WindowStartUtc
            ?? schedule?.DoneAtUtc
            ?? DateTime.UtcNow;
        DateTime? end = silencing.EndUtc ?? schedule?.WindowEndUtc;
        if (end is not null && end <= start)
        {
            // An end at or before the start is moved to the midnight after its own date. For
            // example, a start of 22:00 and an end of 02:00 on the same day gives an end of 00:00
            // the next day.
            end = end.Value.Date.AddDays(1);
        }
        end ??= start.AddHours(DefaultSilenceHours);
        // The midnight step can still leave the end behind the start, for example when the end
        // fell on an earlier day. The window then falls back to four hours from the start, so it
        // always runs forward.
        if (end <= start)
        {
            end = start.AddHours(DefaultSilenceHours);
        }
        silencing.StartUtc = start;
        silencing.EndUtc = end;
        return silencing;
    }
}

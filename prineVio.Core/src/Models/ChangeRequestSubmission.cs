using System.ComponentModel.DataAnnotations;
using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// One typed attribute-value edit inside a change request: the resource and attribute a grid cell
/// refers to and the value the user wants written.
/// </summary>
public sealed class ChangeRequestLineInput
{
    /// <summary>GUID of the resource being edited.</summary>
    public Guid ResourceGuid { get; set; }

    /// <summary>Display name of the resource, copied from the table for display — never trusted as a key.</summary>
    [MaxLength(400)]
    public string ResourceName { get; set; } = "";

    /// <summary>Attribute type carrying the value.</summary>
    public int AttributeTypeId { get; set; }

    /// <summary>Name of the attribute, copied from the table for display.</summary>
    [MaxLength(400)]
    public string AttributeName { get; set; } = "";

    /// <summary>The requested value, rendered as text.</summary>
    [MaxLength(4000)]
    public string? NewValue { get; set; }

    /// <summary>Optional free-text reason for this particular field edit.</summary>
    [MaxLength(2000)]
    public string? Reason { get; set; }
}

/// <summary>
/// A change request drafted from the grid: free-text framing plus the typed edits collected via
/// selection, with optional schedule, alert silencing and outcome blocks.
/// </summary>
public sealed class ChangeRequestSubmission
{
    /// <summary>How the change request is submitted.</summary>
    public ChangeRequestMode Mode { get; set; }

    /// <summary>Optional schedule for when the requested values are applied.</summary>
    public ChangeScheduleDto? Schedule { get; set; }

    /// <summary>Optional alert silencing for the duration of the change.</summary>
    public AlertSilencingDto? Silencing { get; set; }

    /// <summary>Optional outcome classification for the scheduled window.</summary>
    public OutcomeDto? Outcome { get; set; }

    /// <summary>Free-text description of why the change is wanted.</summary>
    [MaxLength(4000)]
    public string? Why { get; set; }

    /// <summary>Free-text summary of the change.</summary>
    [MaxLength(4000)]
    public string? Summary { get; set; }

    /// <summary>Work item title. Free text.</summary>
    [MaxLength(TitleMaxLength)]
    public string Title { get; set; } = "";
    /// <summary>
    /// The [MaxLength] on Title refers to this constant, so changing it moves the validation limit
    /// too. Any column or UI limit for the title must keep the same value, or titles that pass
    /// validation here could be rejected elsewhere. The attribute argument has to be a compile-time
    /// constant, which is why this is const and not a setting.
    /// </summary>
    public const int TitleMaxLength = 500;

    /// <summary>Priority object id on the work item; defaults to 7201.</summary>
    public int PriorityId { get; set; } = 7201;

    /// <summary>The typed edits collected from the grid selection.</summary>
    public List<ChangeRequestLineInput> Lines { get; set; } = new();
}

/// <summary>
/// Outcome of creating a change request batch. Success carries the WorkItem guid; failure carries a
/// sanitised message safe to show a user.
/// </summary>
public sealed class ChangeRequestResult
{
    /// <summary>True when the work item and its attribute edits were created.</summary>
    public bool Success { get; init; }

    /// <summary>The created WorkItem's GUID; null on failure.</summary>
    public Guid? WorkItemGuid { get; init; }

    /// <summary>How many attribute-value writes were created; 0 on failure.</summary>
    public int AttributesWritten { get; init; }

    /// <summary>Sanitised message when the submission failed; null on success.</summary>
    [MaxLength(1000)]
    public string? Error { get; init; }

    /// <summary>A successful result.</summary>
    public static ChangeRequestResult Ok(Guid workItemGuid, int attributesWritten)
        => new() { Success = true, WorkItemGuid = workItemGuid, AttributesWritten = attributesWritten };

    /// <summary>A failed result carrying a sanitised message.</summary>
    public static ChangeRequestResult Fail(string error) => new() { Success = false, Error = error };
}

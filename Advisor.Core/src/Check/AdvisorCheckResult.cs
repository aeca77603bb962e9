/*
 * Holds the outcome of one check against one resource. The check, its resource mapping and a
 * creation time are fixed at construction, while output text, error state and deactivation change
 * later through the mutator methods.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Advisor.Core.AdvisorProperties;
using Alvavan.Shared.Check;
using Alvavan.Shared.Enums;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Models;

namespace Advisor.Core.Check;

public class AdvisorCheckResult : ICheckResult<AdvisorCheck>
{
    /// <summary>
    /// Stored as an int and assigned only by AddError, so a result that never recorded an error
    /// keeps zero.
    /// </summary>
    public int Severity { get; private set; } 
    public bool IsError { get; private set; } = false;

    public bool Inactive { get; private set; } = false;
    public String OutputText { get; private set; } = String.Empty;
    public DateTime InitialResultDateTime { get; init; } = DateTime.Now;
    
    public CheckType CheckType { get; private set; }
    
    public DateTime? InactiveDateTime { get; set; }
    
    public AdvisorCheck Check { get; init; }
    
    public CheckResultResourceMapping ResourceMapping { get; init; }
    public BaggageTable? Baggage { get; set; } = null;

    /// <summary>
    /// A null check is accepted and leaves CheckType as NotSet, but a null resource mapping throws.
    /// </summary>
    public AdvisorCheckResult(AdvisorCheck check, CheckResultResourceMapping resourceMapping)
    {
        Check = check;
        CheckType = check?.CheckType ?? CheckType.NotSet;
        ResourceMapping = resourceMapping ?? throw new ArgumentNullException(nameof(resourceMapping), "Resource Mapping cannot be null");
    }
    
    /// <summary>
    /// Overwrites any earlier output text and switches CheckType to Error.
    /// </summary>
    public void AddError(string outputText,int severity)
    {
        IsError = true;
        OutputText = outputText;
        Severity = severity;
        CheckType = CheckType.Error;
    }

    public void AddOutputText(string outputText)
    {
        OutputText = outputText;
    }

    public void Deactivate(DateTime deactivatedAt)
    {
        Inactive = true;
        InactiveDateTime = deactivatedAt;
    }
}

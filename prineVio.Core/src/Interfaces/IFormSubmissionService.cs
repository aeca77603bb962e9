using prineVio.Contracts.Units;
using prineVio.Core.Models;

namespace prineVio.Core.Interfaces;

/// <summary>
/// Assemble UpdateResources target patches from a schema-driven form and submit it.
/// Client-side counterpart of Systems-core's EditResourceForm assembly; fail-closed —
/// target-set cap, property prefix-guard/type-guard, then a pre-apply CheckUpdateResources.
/// </summary>
public interface IFormSubmissionService
{
    /// <summary>
    /// values maps field names to raw strings; units, when given, are the display units those
    /// strings are read in.
    /// </summary>
    Task<FormSubmissionResult> SubmitAsync(
        FormDefinition form,
        IReadOnlyDictionary<string, string> values,
        Guid? contextResourceGuid = null,
        DisplayUnitPreferences? units = null,
        CancellationToken ct = default);
}

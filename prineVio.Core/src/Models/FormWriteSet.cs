using System.ComponentModel.DataAnnotations;

namespace prineVio.Core.Models;

/// <summary>
/// A form's intake, flattened into concrete management-contract write
/// operations — the same attribute/metric/event/mapping calls a module
/// writes directly, just expressed as data. Exactly one event per
/// submission: the form's singular event.
/// </summary>
public sealed class FormWriteSet
{
    [MaxLength(200)]
    public string? ResourceName { get; set; }

    /// <summary>
    /// Each list starts empty and is only appended to; the mapper never replaces them, and Events
    /// holds at most one entry.
    /// </summary>
    public List<FormAttributeWrite> Attributes { get; } = [];
    public List<FormMetricWrite> Metrics { get; } = [];
    public List<FormEventWrite> Events { get; } = [];
    public List<FormMappingWrite> Mappings { get; } = [];
}

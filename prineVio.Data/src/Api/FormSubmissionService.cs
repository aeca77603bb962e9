/*
 * Turns a filled-in form into estate writes. FormOutputMapper.Map shapes the values into a write
 * set, ResolveTargetAsync picks or creates the resource to write to, and SubmitAsync then sends
 * attributes, metrics, events and mappings for that resource as separate awaited calls in that
 * order. Metrics with a child type and position go to child resources whose guids are derived from
 * the target. Success depends on the counts the services return: a submission that attempted
 * writes but got zero back from all of them fails.
 */
using Alvavan.Shared.Logging;
using System.Text.Json;
using prineVio.Contracts;
using prineVio.Contracts.Units;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Writes an AireForms submission as prineVio data: resolves the target
/// resource, then writes attributes/metrics/events/mappings through
/// IEstateService and IMetricsService; pure shaping lives in FormOutputMapper.
/// </summary>
public class FormSubmissionService : IFormSubmissionService
{
    private readonly IEstateService _estate;
    private readonly IMetricsService _metrics;
    private readonly IAfLogger<FormSubmissionService> _logger;

    public FormSubmissionService(IEstateService estate, IMetricsService metrics, IAfLogger<FormSubmissionService> logger)
    {
        _estate = estate;
        _metrics = metrics;
        _logger = logger;
    }

    public async Task<FormSubmissionResult> SubmitAsync(
        FormDefinition form,
        IReadOnlyDictionary<string, string> values,
        Guid? contextResourceGuid = null,
        DisplayUnitPreferences? units = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(values);

        // Shaping comes first because CreateNew needs writes.ResourceName from the mapped values.
        var writes = FormOutputMapper.Map(form, values, units);

        // For CreateNew this call already creates the resource, before any of the writes below are
        // sent.
        var targetGuid = await ResolveTargetAsync(form, values, writes, contextResourceGuid, ct);
        // Null covers a CreateNew form missing a type or name, and any fallback to a null context
        // guid; nothing has been written in either case.
        if (targetGuid is not { } guid)
            return FormSubmissionResult.Fail("Couldn't resolve the resource to write to.");

        var attrs = 0;
        var metrics = 0;
        var events = 0;
        var mappings = 0;

        if (writes.Attributes.Count > 0)
            attrs = await _estate.CreateAttributesAsync(
                writes.Attributes.Select(a => new AttributeCreateRequest
                {
                    ResourceGuid = guid,
                    AttributeTypeId = a.AttributeTypeId,
                    ValueString = a.ValueString,
                    ValueInt = a.ValueInt,
                    ValueDecimal = a.ValueDecimal,
                    ValueBit = a.ValueBit,
                    ValueDateTimeUtc = a.ValueDateTimeUtc,
                    Source = "Form",
                    IsDefault = a.IsDefault,
                    IsReadOnly = a.IsReadOnly
                }).ToList(), ct);

        if (writes.Metrics.Count > 0)
        {
            // One sample per submission per metric type, all stamped now.
            // Each metric with a child type and position mints a deterministic-Guid child
            // instance parented to the target resource, carrying the named Position attribute.
            var now = DateTime.UtcNow;
            var samples = new List<MetricSamplePoint>();
            // Metrics without both a child type and a position sample the target itself.
            foreach (var m in writes.Metrics.Where(m => !IsChildMetric(m)))
                samples.Add(new MetricSamplePoint(guid, m.MetricTypeId, now, m.Value));

            var childMetrics = writes.Metrics.Where(IsChildMetric).ToList();
            if (childMetrics.Count > 0)
            {
                // Tuple equality compares Position ordinally, so two metrics with type 7 and
                // position "FL" give one key and one child, while "fl" would give a second;
                // Distinct also keeps ToDictionary from hitting a duplicate key.
                var byKey = childMetrics.Select(KeyOf).Distinct();
                // The guid depends only on target, child type and position, so resubmitting for
                // the same target gives the same child guid each time.
                var childGuids = byKey.ToDictionary(k => k, k => DeterministicGuid.FromKey($"{guid:D}|{k.TypeId}|{k.Position}"));

                // Children are created before their samples are inserted, named by position and
                // parented to the target.
                await _estate.CreateResourcesAsync(childGuids.Select(kv => new ResourceCreateRequest
                {
                    ResourceGuid = kv.Value,
                    ResourceTypeId = kv.Key.TypeId,
                    Name = kv.Key.Position,
                    ParentResourceGuid = guid
                }).ToList(), ct);

                // Only metrics that name a position attribute type contribute; Distinct drops
                // repeats, so the "FL" pair above writes one Position attribute, not two.
                var caProps = childMetrics
                    .Where(m => m.ChildPositionAttributeTypeId is not null)
                    .Select(m => (cg: childGuids[KeyOf(m)], at: m.ChildPositionAttributeTypeId!.Value, p: m.ChildPosition!))
                    .Distinct()
                    .ToList();
                if (caProps.Count > 0)
                    await _estate.CreateAttributesAsync(caProps.Select(p => new AttributeCreateRequest
                    {
                        ResourceGuid = p.cg,
                        AttributeTypeId = p.at,
                        ValueString = p.p,
                        Source = "Form"
                    }).ToList(), ct);

                // Each child metric adds its own sample, even when it shares a key, so the "FL"
                // pair yields two samples on one child.
                foreach (var m in childMetrics)
                    samples.Add(new MetricSamplePoint(childGuids[KeyOf(m)], m.MetricTypeId, now, m.Value));
            }

            // The metrics count is what the sample insert reports; the children and position
            // attributes created above are not counted.
            metrics = await _metrics.BulkInsertSamplesAsync(samples, ct);
        }

        // All events share the form's EventOpens flag; DetailsJson stays null when a write has no
        // details.
        if (writes.Events.Count > 0)
            events = await _estate.CreateEventsAsync(
                writes.Events.Select(e => new EventCreateRequest
                {
                    ResourceGuid = guid,
                    EventTypeId = e.EventTypeId,
                    Title = e.Title,
                    Severity = e.Severity,
                    DetailsJson = e.Details.Count > 0 ? JsonSerializer.Serialize(e.Details) : null,
                    IsOpen = form.EventOpens,
                    Source = "Form"
                }).ToList(), ct);

        if (writes.Mappings.Count > 0)
            mappings = await _estate.CreateMappingsAsync(
                // No self-relationships: drop any mapping to the target resource.
                writes.Mappings.Where(m => m.RelatedResourceGuid != guid).Select(m => new MappingCreateRequest
                {
                    ResourceGuid = guid,
                    RelatedResourceGuid = m.RelatedResourceGuid,
                    MappingTypeId = m.MappingTypeId,
                    DiscoveryMethod = "Form"
                }).ToList(), ct);

        // Writes were attempted but none took effect — e.g. the context guid
        // pointed at a resource that has since been deleted.
        var attempted = writes.Attributes.Count + writes.Metrics.Count + writes.Events.Count + writes.Mappings.Count;
        // attempted counts mappings before the self-relationship filter, so a form whose only
        // write is a mapping to the target itself gives 1 attempted and 0 saved, and fails.
        if (attempted > 0 && attrs + metrics + events + mappings == 0)
            return FormSubmissionResult.Fail(
                "Nothing was saved — the resource may no longer exist. Refresh and try again.");

        return new FormSubmissionResult(true, guid, attrs, metrics, events, mappings, null)
        {
            // Only a CreateNew submission reports the name it gave the new resource.
            CreatedResourceName = form.TargetMode == FormTargetMode.CreateNew ? writes.ResourceName : null
        };
    }

    /// <summary>
    /// The targeting contract: CreateNew mints a guid (requires a
    /// resource type and a resolved name); FieldBased reads the target
    /// field (a raw guid); ContainingResource and the FieldBased fallback
    /// use the contextual caller's resource.
    /// </summary>
    private async Task<Guid?> ResolveTargetAsync(
        FormDefinition form,
        IReadOnlyDictionary<string, string> values,
        FormWriteSet writes,
        Guid? contextResourceGuid,
        CancellationToken ct)
    {
        switch (form.TargetMode)
        {
            case FormTargetMode.CreateNew:
            {
                // Without a resource type or a non-blank name, nothing is created and null is
                // returned.
                if (form.TargetResourceTypeId is not { } typeId)
                    return null;
                if (string.IsNullOrWhiteSpace(writes.ResourceName))
                    return null;

                // The guid is random, unlike the child guids, so each repeated CreateNew
                // submission gets a different one.
                var newGuid = Guid.NewGuid();
                // The context resource, if any, becomes the parent, and the form's
                // ResourceDefaultId is passed along.
                await _estate.CreateResourcesAsync(new[]
                {
                    new ResourceCreateRequest
                    {
                        ResourceGuid = newGuid,
                        ResourceTypeId = typeId,
                        Name = writes.ResourceName,
                        ParentResourceGuid = contextResourceGuid,
                        ResourceDefaultId = form.ResourceDefaultId
                    }
                }, ct);
                return newGuid;
            }
            case FormTargetMode.FieldBased:
            {
                // Only the first IsTarget field is checked; a missing value, or one Guid.TryParse
                // rejects such as "abc", falls through to the context guid.
                var target = form.Fields.FirstOrDefault(f => f.IsTarget);
                if (target is not null
                    && values.TryGetValue(target.Key, out var raw)
                    && Guid.TryParse(raw, out var fieldGuid))
                    return fieldGuid;
                // Fall back to the contextual caller's resource (PRJ001-7).
                return contextResourceGuid;
            }
            // Any unlisted mode is treated like ContainingResource.
            case FormTargetMode.ContainingResource:
            default:
                return contextResourceGuid;
        }
    }
    
    /// <summary>Does this metric imply a child-resource instance (a child type and a position are both set)?</summary>
    internal static bool IsChildMetric(FormMetricWrite m) => m.ChildResourceTypeId is not null && !string.IsNullOrWhiteSpace(m.ChildPosition);

    /// <summary>
    /// The null-forgiving reads hold only for metrics that pass IsChildMetric, which is how every
    /// caller here filters them.
    /// </summary>
    internal static (int TypeId, string Position) KeyOf(FormMetricWrite m) => (m.ChildResourceTypeId!.Value, m.ChildPosition!);
}

using System.Globalization;
using prineVio.Contracts;
using prineVio.Contracts.Units;

namespace prineVio.Core.Models;

/// <summary>
/// Flattens a form's raw submission values into the concrete write
/// operations the management contracts already support. Resolves
/// dotted field keys against the form's declared fields, applies
/// each declared output's conversion to metric routes (display
/// units → canonical), and parses typed values per attribute
/// inference rules — all so the submission pipeline is pure data
/// writing, no module code.
///
/// <para>Values must already have checkbox constraints and
/// requiredness applied ("(none)" blanked, required enforced);
/// this mapper does not re-validate.</para>
/// </summary>
public static class FormOutputMapper
{
    public static FormWriteSet Map(
        FormDefinition form,
        IReadOnlyDictionary<string, string> values,
        DisplayUnitPreferences? units = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(values);

        // With no preferences given, display values are read as metric, so the conversions below
        // leave metric inputs unchanged.
        units ??= DisplayUnitPreferences.Metric();

        var writes = new FormWriteSet();
        Dictionary<string, object?>? eventAttributes = null;
        string? eventTitle = null, eventSeverity = null;

        foreach (var field in form.Fields)
        {
            // Missing, empty or whitespace-only values are skipped entirely, so a blank field
            // never overwrites anything or triggers the event.
            if (!values.TryGetValue(field.Key, out var rawSource)
                || string.IsNullOrWhiteSpace(rawSource)) continue;

            var raw = rawSource.Trim();
            var output = field.Output;

            switch (output.Kind)
            {
                case FormOutputKind.ResourceName:
                    // If more than one field targets the resource name, the last non-blank one in
                    // field order wins.
                    writes.ResourceName = raw; break;

                case FormOutputKind.Attribute:
                {
                    // An attribute output without a type id is dropped silently rather than
                    // failing the whole submission.
                    if (output.AttributeTypeId is not int attrId) break;
                    var typed = BuildAttribute(field, attrId, raw);
                    // The parsed value is built with both flags false, then the field's declared
                    // flags are copied over here.
                    writes.Attributes.Add(typed with
                    {
                        IsDefault = output.IsDefault,
                        IsReadOnly = output.IsReadOnly,
                    });
                    break;
                }

                case FormOutputKind.Metric:
                {
                    if (output.MetricTypeId is not int metricId) break;
                    // Text that doesn't parse as an invariant-culture decimal is dropped, so "1,5"
                    // produces no metric write at all.
                    if (!TryParseDecimal(raw, out var displayValue)) break;
                    var canonical = ToCanonical(displayValue, output.CanonicalUnit, units);
                    writes.Metrics.Add(new FormMetricWrite(
                        metricId, canonical,
                        output.ChildResourceTypeId,
                        output.ChildPosition,
                        output.ChildPositionAttributeTypeId));
                    break;
                }

                case FormOutputKind.Mapping:
                {
                    if (output.MappingTypeId is not int mappingId) break;
                    // Only a well-formed GUID becomes a mapping; any other text is ignored without
                    // error.
                    if (!Guid.TryParse(raw, out var targetGuid)) break;
                    writes.Mappings.Add(new FormMappingWrite(mappingId, targetGuid));
                    break;
                }

                case FormOutputKind.Event:
                {
                    // eventField is always set by publish validation;
                    // the key fallback only guards malformed rows.
                    var packet = string.IsNullOrEmpty(output.EventField)
                        ? field.Key : output.EventField;
                    // Title and severity are matched case-insensitively and lifted into their own
                    // slots; every other packet key lands in the attribute bag.
                    if (string.Equals(packet, "title", StringComparison.OrdinalIgnoreCase))
                        eventTitle = raw;
                    else if (string.Equals(packet, "severity", StringComparison.OrdinalIgnoreCase))
                        eventSeverity = raw;
                    else
                        (eventAttributes ??= new())[packet] = ParseValue(field.FieldType, raw);
                    break;
                }
            }
        }

        // The singular event: details-packet fields plus title and
        // severity, so they're queryable like any other event
        // field. The type carries the resource — never pinned.
        if (form.EventTypeId is int eventTypeId && eventTypeId != 0
            && (eventTitle is not null || eventSeverity is not null
                || (eventAttributes is { Count: > 0 })))
        {
            // The event is added only when the form names a nonzero event type and at least one
            // event value survived; an empty bag is passed when only title or severity was set.
            writes.Events.Add(new FormEventWrite(
                eventTypeId, eventTitle, eventSeverity,
                eventAttributes ?? new Dictionary<string, object?>()));
        }

        return writes;
    }

    /// <summary>
    /// Only Integer, Decimal, Boolean and Date request a specific type; every other field type
    /// passes null and falls back to inference.
    /// </summary>
    private static FormAttributeWrite BuildAttribute(FormField field, int attrId, string raw)
    {
        // Inference rules are TypedAttributeValue's: int/decimal/bool/datetime,
        // else text. The form's declared type picks the intent.
        string? type = field.FieldType switch
        {
            FormFieldType.Integer => "int",
            FormFieldType.Decimal => "decimal",
            FormFieldType.Boolean => "bool",
            FormFieldType.Date => "datetime",
            _ => null,
        };
        var typed = TypedAttributeValue.Parse(raw, type);
        return new FormAttributeWrite(attrId,
            typed.ValueString, typed.ValueInt, typed.ValueDecimal, typed.ValueBit, typed.ValueDateTimeUtc,
            IsDefault: false, IsReadOnly: false);
    }

    /// <summary>
    /// The unit name is matched case-insensitively, so "KPA" and "kPa" both convert; a null unit
    /// falls to the pass-through arm.
    /// </summary>
    private static decimal ToCanonical(decimal value, string? canonicalUnit, DisplayUnitPreferences units)
        => canonicalUnit?.ToLowerInvariant() switch
        {
            "kpa" => UnitConversion.ToKpa(value, units.Pressure),
            "c" => UnitConversion.ToCelsius(value, units.Temperature),
            "km" => UnitConversion.ToKm(value, units.Distance),
            // Any other or no declared unit means the value passes
            // through untouched.
            _ => value,
        };

    /// <summary>
    /// A value that fails to parse as its declared number type falls through and is stored as the
    /// trimmed raw text.
    /// </summary>
    private static object? ParseValue(FormFieldType type, string raw) => type switch
    {
        FormFieldType.Integer when int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
        FormFieldType.Decimal when TryParseDecimal(raw, out var d) => d,
        FormFieldType.Boolean => ParseBool(raw),
        _ => raw,
    };

    private static bool TryParseDecimal(string raw, out decimal value)
        => decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Anything not in the accepted list, such as "no" or "0", yields false rather than an error.
    /// </summary>
    private static bool ParseBool(string raw)
        => raw is "1" or "true" or "True" or "yes" or "Yes"
           || (bool.TryParse(raw, out var b) && b);
}

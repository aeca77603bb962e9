/*
 * Checks FormOutputMapper, which turns a stored form definition and its entered values into typed
 * writes: resource name, metrics in canonical metric units, attributes, mappings and event fields.
 * It also checks TypedAttributeValue parsing and the unit conversions the mapping relies on.
 */
using System.Text.Json;
using prineVio.Contracts;
using prineVio.Contracts.Units;
using prineVio.Core.Models;

namespace prineVio.Core.Tests;

public class FormTests
{
    /// <summary>
    /// Each field's output kind decides where its value goes, and "notes" has no output block.
    /// </summary>
    private const string Definition = """
        {
          "name": "tyre-check", "title": "Tyre check", "targetMode": "CreateNew", "eventTypeId": 40,
          "fields": [
            { "key": "name", "fieldType": "Text", "output": { "kind": "ResourceName" } },
            { "key": "pressure", "fieldType": "Decimal", "output": { "kind": "Metric", "metricTypeId": 7, "canonicalUnit": "kPa" } },
            { "key": "temp", "fieldType": "Decimal", "output": { "kind": "Metric", "metricTypeId": 8, "canonicalUnit": "C" } },
            { "key": "odometer", "fieldType": "Decimal", "output": { "kind": "Metric", "metricTypeId": 9, "canonicalUnit": "km" } },
            { "key": "fitted", "fieldType": "Date", "output": { "kind": "Attribute", "attributeTypeId": 3, "isReadOnly": true } },
            { "key": "serial", "fieldType": "Text", "output": { "kind": "Attribute", "attributeTypeId": 4 } },
            { "key": "tread", "fieldType": "Integer", "output": { "kind": "Attribute", "attributeTypeId": 5 } },
            { "key": "car", "fieldType": "ResourcePicker", "output": { "kind": "Mapping", "mappingTypeId": 2 } },
            { "key": "summary", "fieldType": "Text", "output": { "kind": "Event", "eventField": "Title" } },
            { "key": "worn", "fieldType": "Boolean", "output": { "kind": "Event" } },
            { "key": "notes", "fieldType": "Text" }
          ]
        }
        """;

    [Fact]
    public void A_stored_form_maps_its_values_to_typed_writes_in_metric_units()
    {
        var form = JsonSerializer.Deserialize<FormDefinition>(Definition, JsonSerializerOptions.Web)!;
        Assert.Equal(FormTargetMode.CreateNew, form.TargetMode);
        // A field without an output block deserialises with the Detail kind, and its value appears
        // in no write.
        Assert.Equal(FormOutputKind.Detail, form.Fields[^1].Output.Kind);

        var car = Guid.NewGuid();
        // The preferences mean the values were entered in psi, Fahrenheit and miles.
        var writes = FormOutputMapper.Map(form, new Dictionary<string, string>
        {
            ["name"] = " Front left ", ["pressure"] = "30", ["temp"] = "212", ["odometer"] = "10",
            ["fitted"] = "2026-01-02", ["serial"] = "42", ["tread"] = "7 mm", ["car"] = car.ToString(),
            ["summary"] = "Checked", ["worn"] = "yes", ["notes"] = "ignored",
        }, new DisplayUnitPreferences { Pressure = PressureUnit.Psi, Temperature = TemperatureUnit.Fahrenheit, Distance = DistanceUnit.Miles });

        Assert.Equal("Front left", writes.ResourceName);
        // Each value is converted to its canonical unit: 30 psi × 6.894757293168 = 206.84271879504
        // kPa, 212 °F is 100 °C, and 10 miles × 1.609344 = 16.09344 km.
        Assert.Equal([206.84271879504m, 100m, 16.09344m], writes.Metrics.Select(m => m.Value));
        // The date becomes UTC midnight and keeps the read-only flag. The text "42" lands in the
        // third slot as a number, while "7 mm" on the Integer field does not parse and is kept as
        // text.
        Assert.Equal(
            [
                new FormAttributeWrite(3, null, null, null, null, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), IsReadOnly: true),
                new FormAttributeWrite(4, null, 42, null, null, null),
                new FormAttributeWrite(5, "7 mm", null, null, null, null),
            ],
            writes.Attributes);
        Assert.Equal(new FormMappingWrite(2, car), Assert.Single(writes.Mappings));
        var evt = Assert.Single(writes.Events);
        // The summary becomes the event title, and "worn" is stored under its key in Details as
        // true, parsed from "yes".
        Assert.Equal((40, "Checked", true), (evt.EventTypeId, evt.Title, evt.Details!["worn"]));

        // Blank values write nothing, unparseable numbers drop their metric, and without
        // preferences the values are taken as metric.
        var sparse = FormOutputMapper.Map(form, new Dictionary<string, string> { ["pressure"] = "1,5", ["temp"] = "21", ["summary"] = "  " });
        Assert.Equal(21m, Assert.Single(sparse.Metrics).Value);
        Assert.Empty(sparse.Events);
    }

    [Fact]
    public void Typed_values_parse_by_the_named_type_and_keep_text_that_does_not_fit()
    {
        // A "bigint" type gives a long. With no type name, a value too large for an int becomes a
        // decimal and a small one an int.
        Assert.Equal(5_000_000_000L, TypedAttributeValue.Parse("5000000000", "bigint").ValueLong);
        Assert.Equal(5_000_000_000m, TypedAttributeValue.Parse("5000000000", null).ValueDecimal);
        Assert.True(TypedAttributeValue.Parse("1", "bool").ValueBit);
        Assert.Equal(1, TypedAttributeValue.Parse("1", null).ValueInt);
        // Text that does not fit the named type is kept, with its surrounding spaces trimmed.
        Assert.Equal("abc", TypedAttributeValue.Parse(" abc ", "int").ValueString);
        Assert.Equal("12", TypedAttributeValue.Parse("12", "string").ValueString);
        Assert.False(TypedAttributeValue.TryParseBool("maybe", out _));
        // 32 °F is 0 °C, and 2.5 bar × 100 = 250 kPa.
        Assert.Equal(0m, UnitConversion.ToCelsius(32m, TemperatureUnit.Fahrenheit));
        Assert.Equal(250m, UnitConversion.ToKpa(2.5m, PressureUnit.Bar));
    }
}

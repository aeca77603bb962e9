using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using prineVio.Contracts.Setup;

namespace prineVio.Checks.Usage;

/// <summary>
/// Maps the raw read bundle from <c>[contract:get-type-usage-stats]</c> (§9.8 B3.c) into <see cref="TypeUsageUniverse"/> input.
///
/// Uses <see cref="JsonDocument"/> rather than canonical typed records so the mapping is not coupled to
/// server-side JSON field names. <see cref="JsonDocument.Parse(string)"/> returns <see cref="JsonDocument"/>
/// which implements <see cref="IDisposable"/>; callers own the dispose — tests wrap it in <see langword="using"/>.
///
/// ## Mapping convention
///
/// Collections are keyed by their canonical numeric id as stored in each document. Within
/// <c>typeUsageUniverse</c>:
/// <list type="bullet">
///   <item>"mapping" for an attribute type holds <c>attributeTypeId</c> references (schema: app_attribute_type_mappings.attribute_type_id).</item>
///   <item>"mapping" for a metric type holds <c>metricTypeId</c> references (schema: app_metric_type_mappings.metric_type_id).</item>
///   <item>resourceTypeId links both mapping kinds to the resource-type level.</item>
/// </list>
///
/// ## Retired references (§16.2)
///
/// A connector script or check type may name a type that has since been retired;
/// <c>SetupConfigurationValidator</c> reports this as <c>[id:setup-retired-reference-name]</c>
/// rather than <c>[id:setup-unknown-reference]</c>. The DTD carries these names in
/// <see cref="RetiredReferenceNames"/>. The caller can pass them to <see cref="MapRetiredEntries"/>
/// to append them as <see cref="TypeUsageKind.Retired"/> catalogue entries so that
/// <see cref="Usage.TypeUsageUniverse.FindConsumers"/> credits their consumers cleanly.
/// </summary>
public static class TypeUsageBundleMapper
{
    /// <summary>
    /// Map the attribute and metric type sections of the bundle to a flat <see cref="TypeCatalogueEntry"/> list.
    /// The caller is responsible for parsing both JSON arrays and passing them as the parameters.
    /// </summary>
    public static IReadOnlyList<TypeCatalogueEntry> MapTypes(
        IEnumerable<JsonElement> attributeTypes,
        IEnumerable<JsonElement> metricTypes,
        IEnumerable<JsonElement> attributeTypeMappings,
        IEnumerable<JsonElement> metricTypeMappings,
        IEnumerable<JsonElement> resourceTypes)
    {
        ArgumentNullException.ThrowIfNull(attributeTypes);
        ArgumentNullException.ThrowIfNull(metricTypes);
        ArgumentNullException.ThrowIfNull(attributeTypeMappings);
        ArgumentNullException.ThrowIfNull(metricTypeMappings);
        ArgumentNullException.ThrowIfNull(resourceTypes);

        // Build a resourceTypeId → resourceTypeName lookup.
        var resourceTypeNameById = BuildResourceTypeNameLookup(resourceTypes);

        // Group attribute-type-mapping resourceTypeName lists by attributeTypeId.
        var attrApplicable = CollectApplicableResourceTypeNames(
            attributeTypeMappings, "attributeTypeId", mappingTypeFilter: null, resourceTypeNameById);

        // Group metric-type-mapping resourceTypeName lists by metricTypeId.
        var metricApplicable = CollectApplicableResourceTypeNames(
            metricTypeMappings, "metricTypeId", mappingTypeFilter: 0, resourceTypeNameById);

        var entries = new List<TypeCatalogueEntry>();

        foreach (var attr in attributeTypes)
        {
            var id = GetInt(attr, "attributeTypeId");
            // A row without an integer id is dropped entirely, so it can never become an entry
            // with a made-up id.
            if (id is null) continue;
            entries.Add(new TypeCatalogueEntry(
                Kind: TypeUsageKind.Attribute,
                TypeId: id.Value,
                TypeName: GetString(attr, "attributeTypeName") ?? string.Empty,
                DisplayName: GetString(attr, "displayName"),
                Category: GetString(attr, "category"),
                Unit: GetString(attr, "unit"),
                DataType: GetString(attr, "dataType"),
                IsActive: GetBool(attr, "isActive", defaultValue: true),
                RetentionDays: GetInt(attr, "retentionDays"),
                RefreshIntervalSeconds: GetInt(attr, "defaultRefreshIntervalSeconds"),
                CompareRule: GetString(attr, "compareRule"),
                CompareRationale: GetString(attr, "compareRationale"),
                AppliesToResourceTypeNames: attrApplicable.GetValueOrDefault(id.Value, []),
                IsSystem: GetBool(attr, "isSystem", defaultValue: false),
                FrequentlyUsed: GetBool(attr, "frequentlyUsed", defaultValue: false)));
        }

        foreach (var metric in metricTypes)
        {
            var id = GetInt(metric, "metricTypeId");
            if (id is null) continue;
            entries.Add(new TypeCatalogueEntry(
                Kind: TypeUsageKind.Metric,
                TypeId: id.Value,
                TypeName: GetString(metric, "metricTypeName") ?? string.Empty,
                DisplayName: GetString(metric, "displayName"),
                Category: GetString(metric, "category"),
                Unit: GetString(metric, "unit"),
                DataType: GetString(metric, "dataType"),
                IsActive: GetBool(metric, "isActive", defaultValue: true),
                RetentionDays: GetInt(metric, "retentionDays"),
                RefreshIntervalSeconds: GetInt(metric, "defaultRefreshIntervalSeconds"),
                CompareRule: null,
                CompareRationale: null,
                AppliesToResourceTypeNames: metricApplicable.GetValueOrDefault(id.Value, []),
                IsSystem: GetBool(metric, "isSystem", defaultValue: false),
                FrequentlyUsed: GetBool(metric, "frequentlyUsed", defaultValue: false)));
        }

        return entries;
    }

    /// <summary>
    /// Map the resource defaults and resource default attributes to a flat
    /// <see cref="ResourceDefaultUsageInfo"/> list for <see cref="TypeUsageUniverse.WithResourceDefaults"/>.
    /// </summary>
    public static IReadOnlyList<ResourceDefaultUsageInfo> MapResourceDefaults(
        IEnumerable<JsonElement> resourceDefaults,
        IEnumerable<JsonElement> resourceDefaultAttributes)
    {
        ArgumentNullException.ThrowIfNull(resourceDefaults);
        ArgumentNullException.ThrowIfNull(resourceDefaultAttributes);

        // Index attributes by resourceDefaultId.
        var rdaByRd = new Dictionary<int, List<int>>();
        foreach (var rda in resourceDefaultAttributes)
        {
            var rdId = GetInt(rda, "resourceDefaultId");
            if (rdId is null) continue;

            var attrTypeId = GetInt(rda, "attributeTypeId");
            if (attrTypeId is null) continue;

            // Ids of zero or below are skipped so they are never counted as a use of any attribute
            // type.
            if (attrTypeId.Value <= 0) continue;  // attributeTypeResolution == "NONE" sentinel

            if (!rdaByRd.TryGetValue(rdId.Value, out var list))
            {
                // Duplicates are kept; the same attribute type linked twice to one resource
                // default appears twice in its list.
                rdaByRd[rdId.Value] = list = [];
            }

            list.Add(attrTypeId.Value);
        }

        var result = new List<ResourceDefaultUsageInfo>();
        foreach (var rd in resourceDefaults)
        {
            var rdId = GetInt(rd, "resourceDefaultId");
            if (rdId is null) continue;

            // Collect direct attribute type ids from matchClauses.
            var directIds = new List<int>();
            // A default with no matchClauses array, or one that is not an object, still produces
            // an entry with an empty direct-id list.
            if (rd.ValueKind == JsonValueKind.Object && rd.TryGetProperty("matchClauses", out var matchClauses)
                && matchClauses.ValueKind == JsonValueKind.Array)
            {
                foreach (var clause in matchClauses.EnumerateArray())
                {
                    var attrTypeId = GetInt(clause, "attributeTypeId");
                    // Clause ids of zero or below are skipped, as for resource default attributes.
                    if (attrTypeId is not null && attrTypeId > 0)
                    {
                        directIds.Add(attrTypeId.Value);
                    }
                }
            }

            result.Add(new ResourceDefaultUsageInfo(
                ResourceDefaultId: rdId.Value,
                ResourceDefaultName: GetString(rd, "resourceDefaultName") ?? string.Empty,
                SeededAttributeTypeIds: rdaByRd.TryGetValue(rdId.Value, out var rda) ? rda : [],
                MatchAttributeTypeIds: directIds));
        }

        return result;
    }

    /// <summary>
    /// Convert the validator's retired-reference-name list into catalogue entries so that
    /// <see cref="Usage.TypeUsageUniverse.FindConsumers"/> can credit them cleanly, preventing them
    /// from surfacing as <c>unresolved_scope_reference</c> in <see cref="Usage.TypeUsageUniverse.VerifyRoundTrip"/>.
    /// </summary>
    public static IReadOnlyList<TypeCatalogueEntry> MapRetiredEntries(
        IReadOnlyList<TypeCatalogueEntry> catalogueTypes,
        IReadOnlyList<(TypeUsageKind Kind, IReadOnlyList<RetiredReferenceName> References)> registers)
    {
        ArgumentNullException.ThrowIfNull(catalogueTypes);
        ArgumentNullException.ThrowIfNull(registers);

        var retiredEntries = new List<TypeCatalogueEntry>();

        foreach (var (kind, references) in registers)
        {
            // The known set is built per kind, so a retired attribute name is only suppressed by a
            // live attribute of the same name, never by a metric. Comparison ignores case.
            var known = new HashSet<string>(
                catalogueTypes.Where(t => t.Kind == kind).Select(t => t.TypeName),
                StringComparer.OrdinalIgnoreCase);

            foreach (var reference in references)
            {
                // A name already in the catalogue is left alone, so it is never listed twice, once
                // live and once retired.
                if (known.Contains(reference.Name))
                {
                    continue;
                }

                // Duplicate references in one register are not merged here, so the same retired
                // name can be appended more than once.
                retiredEntries.Add(new TypeCatalogueEntry(
                    Kind: kind,
                    TypeId: reference.RetiredTypeId ?? 0, // use the retired type id if available
                    TypeName: reference.Name,
                    DisplayName: null,
                    Category: null,
                    Unit: null,
                    DataType: null,
                    IsActive: false,
                    RetentionDays: null,
                    RefreshIntervalSeconds: null,
                    CompareRule: null,
                    CompareRationale: null,
                    AppliesToResourceTypeNames: [],
                    IsSystem: false,
                    FrequentlyUsed: false));
            }
        }

        return retiredEntries;
    }

    /// <summary>
    /// Map the <c>resourceType</c> array from the bundle to the list of its non-empty resource type names,
    /// as used by <see cref="HierarchyName.Compare"/>.
    /// </summary>
    public static IReadOnlyList<string> MapResourceTypeNames(IEnumerable<JsonElement> resourceTypes)
    {
        ArgumentNullException.ThrowIfNull(resourceTypes);

        var result = new List<string>();
        foreach (var rt in resourceTypes)
        {
            var name = GetString(rt, "resourceTypeName");
            if (name is { Length: > 0 })
            {
                result.Add(name);
            }
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // Convenience mappers for the three connector-script, check-type, and alert-type docs.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Map the <c>connectorScript</c> array from the bundle to a flat <see cref="ScriptUsageInfo"/> list
    /// for <see cref="TypeUsageUniverse.WithScripts"/>.
    /// </summary>
    public static IReadOnlyList<ScriptUsageInfo> MapScripts(IEnumerable<JsonElement> connectorScripts)
    {
        ArgumentNullException.ThrowIfNull(connectorScripts);

        var result = new List<ScriptUsageInfo>();
        foreach (var script in connectorScripts)
        {
            var scriptId = GetInt(script, "connectorScriptId");
            if (scriptId is null) continue;

            var outputs = new List<ScriptOutputInfo>();

            // A script without resultMapping.attributes still appears, with no outputs.
            if (script.TryGetProperty("resultMapping", out var resultMapping)
                && resultMapping.ValueKind == JsonValueKind.Object
                && resultMapping.TryGetProperty("attributes", out var attrs)
                && attrs.ValueKind == JsonValueKind.Array)
            {
                foreach (var attr in attrs.EnumerateArray())
                {
                    // Each output is kept even when both type ids are absent.
                    outputs.Add(new ScriptOutputInfo(
                        AttributeTypeId: GetInt(attr, "attributeTypeId"),
                        MetricTypeId: GetInt(attr, "metricTypeId"),
                        MetricOnly: GetBool(attr, "metricOnly", defaultValue: false),
                        AttributePath: GetString(attr, "attributePath"),
                        SourceColumn: GetString(attr, "column")));
                }
            }

            result.Add(new ScriptUsageInfo(
                ScriptId: scriptId.Value,
                ScriptName: GetString(script, "scriptId") ?? string.Empty,
                DisplayName: GetString(script, "displayName"),
                Outputs: outputs,
                RequiredAttributeTypeIds: GetIntArray(script, "requiredAttributeTypeIds")));
        }

        return result;
    }

    /// <summary>
    /// Map the <c>checkType</c> array from the bundle to a flat <see cref="CheckUsageInfo"/> list
    /// for <see cref="TypeUsageUniverse.WithChecks"/>.
    ///
    /// Carries all four name arrays (required/optional × attribute/metric) so the completeness check
    /// can verify CEL coverage for all four kinds.
    /// Required and optional arrays are kept separate so the optionality rule
    /// (required name missing from CEL + name in optional declaration → <c>advisory_missing_optional</c>,
    /// not <c>unresolved_cel_identifier</c>) can be enforced.
    /// </summary>
    public static IReadOnlyList<CheckUsageInfo> MapChecks(IEnumerable<JsonElement> checkTypes)
    {
        ArgumentNullException.ThrowIfNull(checkTypes);

        var result = new List<CheckUsageInfo>();
        foreach (var check in checkTypes)
        {
            var checkTypeId = GetInt(check, "checkTypeId");
            if (checkTypeId is null) continue;

            var celSources = new List<string>();
            // Only string-valued properties count as CEL sources; property names are ignored and
            // nested objects are skipped.
            if (check.TryGetProperty("celExpressions", out var celObj) && celObj.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in celObj.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var src = prop.Value.GetString();
                        if (src is not null) celSources.Add(src);
                    }
                }
            }

            // guardExpression is a CEL expression independent of celExpressions (absent from some checkTypes)
            var guardExpr = GetString(check, "guardExpression");
            // An empty guard string is not added, so it never reaches CEL checks as a source.
            if (guardExpr is { Length: > 0 })
            {
                celSources.Add(guardExpr);
            }

            var advancedCheckType = GetString(check, "advancedCheckType");

            result.Add(new CheckUsageInfo(
                CheckTypeId: checkTypeId.Value,
                CheckTypeName: GetString(check, "checkTypeName") ?? string.Empty,
                IsAdvanced: !string.IsNullOrEmpty(advancedCheckType),
                CelExpressions: celSources,
                RequiredAttributeNames: GetStringArray(check, "inputAttributeTypeNames"),
                OptionalAttributeNames: GetStringArray(check, "optionalInputAttributeTypeNames"),
                RequiredMetricNames: GetStringArray(check, "inputMetricTypeNames"),
                OptionalMetricNames: GetStringArray(check, "optionalInputMetricTypeNames")));
        }

        return result;
    }

    /// <summary>
    /// Map the <c>alertType</c> array from the bundle to a flat <see cref="AlertUsageInfo"/> list
    /// for <see cref="TypeUsageUniverse.WithAlerts"/>.
    /// </summary>
    public static IReadOnlyList<AlertUsageInfo> MapAlerts(IEnumerable<JsonElement> alertTypes)
    {
        ArgumentNullException.ThrowIfNull(alertTypes);

        var result = new List<AlertUsageInfo>();
        foreach (var alert in alertTypes)
        {
            var alertTypeId = GetInt(alert, "alertTypeId");
            if (alertTypeId is null) continue;

            result.Add(new AlertUsageInfo(
                AlertTypeId: alertTypeId.Value,
                AlertTypeName: GetString(alert, "alertTypeName") ?? string.Empty,
                InputTypeName: GetString(alert, "inputTypeName") ?? string.Empty,
                InputAttributeTypeId: GetInt(alert, "inputAttributeTypeId"),
                InputMetricTypeId: GetInt(alert, "inputMetricTypeId")));
        }

        return result;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Build a dictionary from the "mapping" documents, grouping resourceTypeName lists by the
    /// specified type-id property.
    /// </summary>
    private static Dictionary<int, List<string>> CollectApplicableResourceTypeNames(
        IEnumerable<JsonElement> mappings,
        string typeIdProperty,
        int? mappingTypeFilter,
        IReadOnlyDictionary<int, string> resourceTypeNamesById)
    {
        var best = new Dictionary<int, HashSet<string>>();

        foreach (var mapping in mappings)
        {
            if (mappingTypeFilter is not null)
            {
                var mt = GetInt(mapping, "mappingTypeId");
                if (mt != mappingTypeFilter.Value)
                {
                    continue;
                }
            }

            var typeId = GetInt(mapping, typeIdProperty);
            if (typeId is null) continue;

            var resourceTypeId = GetInt(mapping, "resourceTypeId");
            if (resourceTypeId is null) continue;

            // Mappings that point at an unknown or unnamed resource type are dropped, so they
            // cannot add a blank scope.
            if (!resourceTypeNamesById.TryGetValue(resourceTypeId.Value, out var rtName)
                || string.IsNullOrEmpty(rtName))
            {
                continue;
            }

            if (!best.TryGetValue(typeId.Value, out var set))
            {
                // The set ignores case, so two mappings naming one resource type in different
                // casing count once; the first spelling seen is kept.
                best[typeId.Value] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            set.Add(rtName);
        }

        // List order follows HashSet enumeration and is not guaranteed; consumers must not depend
        // on it.
        return best.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
    }

    private static Dictionary<int, string> BuildResourceTypeNameLookup(IEnumerable<JsonElement> resourceTypes)
    {
        var lookup = new Dictionary<int, string>();
        foreach (var rt in resourceTypes)
        {
            var id = GetInt(rt, "resourceTypeId");
            if (id is null) continue;

            var name = GetString(rt, "resourceTypeName");
            if (name is { Length: > 0 })
            {
                // A later row with the same id overwrites the earlier name.
                lookup[id.Value] = name;
            }
        }

        return lookup;
    }

    private static string? GetString(JsonElement element, string property)
    {
        // Non-string values, including JSON null, read as null rather than throwing.
        if (!element.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return v.GetString();
    }

    private static int? GetInt(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // Numbers outside the Int32 range or with a fraction come back as null and are treated
        // like an absent value.
        return v.TryGetInt32(out var i) ? i : null;
    }

    private static bool GetBool(JsonElement element, string property, bool defaultValue)
    {
        if (!element.TryGetProperty(property, out var v) || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return defaultValue;
        }

        return v.GetBoolean();
    }

    /// <summary>
    /// Get a string array from a JSON element's property, filtering out nulls and non-strings.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<string>();
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var s = item.GetString();
                if (s is not null) result.Add(s);
            }
        }

        return result;
    }

    /// <summary>
    /// Get an int array from a JSON element's property, skipping non-integer values.
    /// </summary>
    private static IReadOnlyList<int> GetIntArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var v) || v.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var result = new List<int>();
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var i))
            {
                result.Add(i);
            }
        }

        return result;
    }
}

/*
 * Turns a query map's result mapping into a ParsedMapping, either from an already typed
 * ScriptResultMapping (From) or from raw JSON text (Parse, which walks the JSON in
 * BuildFromRawJson). Both builders drop attributes with no column, key attributes by column
 * ignoring case so a later duplicate replaces an earlier one, keep navigation steps in input order
 * and fall back to 9 for the log default severity. Parse memoises each result in a static
 * dictionary keyed by the exact JSON text and guarded by a lock. Null, blank, malformed or
 * non-object input all yield one shared empty mapping.
 */
using System.Collections.Generic;
using System.Text.Json;
using prineVio.Contracts;

namespace prineVio.Collector.Core;

/// <summary>
/// Parses the MP_QueryMap.resultMappingJson wire format into a strongly
/// typed mapping the query executor can consume. Kept as a pure JsonDocument
/// walk so it stays zero-dependency and safe to use from any thread.
///
/// Wire format (from prineVio.Management):
///
///   {
///     "resourceLevel": "instance",
///     "attributes": [{ "column": "processorCores", "attributePath": "...", "attributeTypeId": 2, "metricTypeId": 2 }],
///     "resourceIdentifier": {
///       "column": "id",
///       "navigationPath": [
///         { "fixedName": "Microsoft.SQL.Server", "column": "type",  "resourceType": "prineVio.ResourceTypes.RelationalDatabase" },
///         { "fixedName": "Database",             "column": "relationship-parent" }
///       ]
///     },
///     "timestampColumn": "timestamp"
///   }
/// </summary>
public static class ResultMappingParser
{
    /// <summary>
    /// Both builders set AttributePath to the column name when none is given, and set missing type
    /// ids to 0.
    /// </summary>
    public sealed record AttributeMapping(
        string Column,
        string AttributePath,
        int AttributeTypeId,
        int MetricTypeId,
        bool MetricOnly = false);

    /// <summary>
    /// Every field is read on its own, so any absent or non-string property leaves just that field
    /// null.
    /// </summary>
    public sealed record NavigationStep(
        string? FixedName,
        string? Column,
        string? ResourceType,
        string? IdentityKeyColumn = null);

    /// <summary>Parsed log mapping from a query map's logMapping field.</summary>
    public sealed record ParsedLogMapping(
        string? Source,
        string? TimestampColumn,
        string? BodyColumn,
        string? SeverityColumn,
        int DefaultSeverityNumber,
        string? SeverityScheme,
        string? ScopeColumn,
        IReadOnlyList<string> AttributeColumns);

    /// <summary>
    /// The collection properties default to empty instances, so callers can enumerate a mapping
    /// from any fallback path without null checks.
    /// </summary>
    public sealed class ParsedMapping
    {
        /// <summary>Resource hierarchy level: "instance", "database", or "host". Defaults to instance.</summary>
        public string? ResourceLevel  { get; init; }

        /// <summary>
        /// Taken from resourceIdentifier.column; null when that section is absent.
        /// </summary>
        public string? IdentifierColumn { get; init; }
        public string? IdentityKeyColumn { get; init; }

        public IReadOnlyList<NavigationStep> NavigationPath { get; init; } = System.Array.Empty<NavigationStep>();

        /// <summary>
        /// Keys ignore case, so columns "CPU" and "cpu" share one entry.
        /// </summary>
        public IReadOnlyDictionary<string, AttributeMapping> Attributes { get; init; }
            = new Dictionary<string, AttributeMapping>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Log mapping for log-source mapped results, null for metric mappings.</summary>
        public ParsedLogMapping? LogMapping { get; init; }

        /// <summary>PowerShell script object property linking each metric value to its row
        /// timestamp, emitted by the base PSScriptResultMapping for Datapoint Table
        /// outputs. This is NOT a DMV column, so it never lands in columnValues; the
        /// executor must fall back to it per sample when location-based correlation
        /// fails. Null for metric-only critical-action mappings.</summary>
        public string? TimestampColumn { get; init; }

        /// <summary>
        /// True for null, empty or any casing of "instance": "Instance" gives true, "database"
        /// gives false.
        /// </summary>
        public bool IsInstanceLevel => string.IsNullOrEmpty(ResourceLevel) ||
            string.Equals(ResourceLevel, "instance", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returned by every fallback path, so all of them give the same object; its null ResourceLevel
    /// makes IsInstanceLevel true.
    /// </summary>
    private static readonly ParsedMapping _empty = new();

    /// <summary>
    /// Copies the typed contract into parsed records; unlike Parse, nothing here is cached.
    /// </summary>
    public static ParsedMapping From(ScriptResultMapping mapping)
    {
        if (mapping == null)
            return _empty;

        var attrDict = new Dictionary<string, AttributeMapping>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var attr in mapping.Attributes)
        {
            // The column is the dictionary key, so entries without one cannot be stored.
            if (string.IsNullOrEmpty(attr.Column))
                continue;
            // Uses the indexer, so a repeated column overwrites. An empty AttributePath falls back
            // to Column, and null type ids become 0.
            attrDict[attr.Column] = new AttributeMapping(
                Column: attr.Column,
                AttributePath: string.IsNullOrEmpty(attr.AttributePath) ? attr.Column : attr.AttributePath,
                AttributeTypeId: attr.AttributeTypeId ?? 0,
                MetricTypeId: attr.MetricTypeId ?? 0,
                MetricOnly: attr.MetricOnly);
        }

        var navSteps = new List<NavigationStep>();
        // A missing resourceIdentifier or navigationPath leaves the step list empty.
        var navPath = mapping.ResourceIdentifier?.NavigationPath;
        if (navPath != null)
        {
            foreach (var step in navPath)
            {
                navSteps.Add(new NavigationStep(
                    FixedName: step.FixedName,
                    Column: step.Column,
                    ResourceType: step.ResourceType,
                    IdentityKeyColumn: step.IdentityKeyColumn));
            }
        }

        ParsedLogMapping? logMapping = null;
        var lm = mapping.LogMapping;
        if (lm != null)
        {
            // A null AttributeColumns becomes a new empty list; a null default severity becomes 9,
            // matching the JSON path.
            logMapping = new ParsedLogMapping(
                Source: lm.Source,
                TimestampColumn: lm.TimestampColumn,
                BodyColumn: lm.BodyColumn,
                SeverityColumn: lm.SeverityColumn,
                DefaultSeverityNumber: lm.DefaultSeverityNumber ?? 9,
                SeverityScheme: lm.SeverityScheme,
                ScopeColumn: lm.ScopeColumn,
                AttributeColumns: lm.AttributeColumns ?? new List<string>());
        }

        // ResourceLevel passes through unchanged; IsInstanceLevel interprets it.
        return new ParsedMapping
        {
            ResourceLevel    = mapping.ResourceLevel,
            IdentifierColumn = mapping.ResourceIdentifier?.Column,
            IdentityKeyColumn = mapping.ResourceIdentifier?.IdentityKeyColumn,
            NavigationPath   = navSteps,
            Attributes       = attrDict,
            LogMapping       = logMapping,
            TimestampColumn  = mapping.TimestampColumn
        };
    }

    /// <summary>
    /// Keys are the exact JSON text compared ordinally, so differences in whitespace or property
    /// order give separate entries. Entries are only added, never removed.
    /// </summary>
    private static readonly Dictionary<string, ParsedMapping> _rawCache = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Dictionary does not support concurrent mutation, so every read and write of the cache takes
    /// this lock.
    /// </summary>
    private static readonly object _rawCacheLock = new();

    public static ParsedMapping Parse(string? resultMappingJson)
    {
        // Blank input returns the shared empty mapping before the cache is touched.
        if (string.IsNullOrWhiteSpace(resultMappingJson)) return _empty;

        lock (_rawCacheLock)
            if (_rawCache.TryGetValue(resultMappingJson, out var cached))
                return cached;

        // Built outside the lock so other lookups are not blocked. Two threads parsing the same
        // new text may both build it; the later write replaces an equivalent result.
        var built = BuildFromRawJson(resultMappingJson);

        // Failed parses are cached too, as the empty mapping, so the same malformed text is not
        // parsed again.
        lock (_rawCacheLock)
            _rawCache[resultMappingJson] = built;

        return built;
    }

    private static ParsedMapping BuildFromRawJson(string json)
    {
        try
        {
            // The document is disposed on exit. Every value is copied out through GetString or a
            // number read before that happens.
            using var doc  = JsonDocument.Parse(json);
            var       root = doc.RootElement;
            // Valid JSON that is not an object, such as "[]" or "42", gives the empty mapping.
            if (root.ValueKind != JsonValueKind.Object) return _empty;

            var attrDict = new Dictionary<string, AttributeMapping>(System.StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("attributes", out var attrs) && attrs.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in attrs.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var column = GetString(el, "column");
                    if (string.IsNullOrEmpty(column)) continue;
                    // The fallback applies only when attributePath is absent or not a string; an
                    // empty string is kept, whereas From treats empty as missing.
                    var attrPath = GetString(el, "attributePath") ?? column;
                    // A string such as "2" parses to 2; absent, fractional or out-of-range values
                    // give 0.
                    var attrType = GetInt(el, "attributeTypeId");
                    var metType  = GetInt(el, "metricTypeId");
                    attrDict[column] = new AttributeMapping(column, attrPath, attrType, metType, GetBool(el, "metricOnly"));
                }
            }

            string?                  identifierColumn  = null;
            string?                  identityKeyColumn = null;
            var navSteps = new List<NavigationStep>();
            // When this section is absent or not an object, both identifier fields stay null and
            // the path stays empty.
            if (root.TryGetProperty("resourceIdentifier", out var ri) && ri.ValueKind == JsonValueKind.Object)
            {
                identifierColumn  = GetString(ri, "column");
                identityKeyColumn = GetString(ri, "identityKeyColumn");
                if (ri.TryGetProperty("navigationPath", out var path) && path.ValueKind == JsonValueKind.Array)
                {
                    foreach (var step in path.EnumerateArray())
                    {
                        // Non-object steps are dropped; the remaining steps keep their order.
                        if (step.ValueKind != JsonValueKind.Object) continue;
                        navSteps.Add(new NavigationStep(
                            FixedName:  GetString(step, "fixedName"),
                            Column:     GetString(step, "column"),
                            ResourceType: GetString(step, "resourceType"),
                            IdentityKeyColumn: GetString(step, "identityKeyColumn")));
                    }
                }
            }

            ParsedLogMapping? logMapping = null;
            if (root.TryGetProperty("logMapping", out var lmEl) && lmEl.ValueKind == JsonValueKind.Object)
            {
                var attrCols = new List<string>();
                if (lmEl.TryGetProperty("attributeColumns", out var ac) && ac.ValueKind == JsonValueKind.Array)
                {
                    foreach (var col in ac.EnumerateArray())
                    {
                        // Only non-empty strings survive: ["a", 1, "", null, "b"] yields ["a",
                        // "b"].
                        if (col.ValueKind == JsonValueKind.String)
                        {
                            var v = col.GetString();
                            if (v != null && v.Length > 0)
                                attrCols.Add(v);
                        }
                    }
                }
                logMapping = new ParsedLogMapping(
                    Source: GetString(lmEl, "source"),
                    TimestampColumn: GetString(lmEl, "timestampColumn"),
                    BodyColumn: GetString(lmEl, "bodyColumn"),
                    SeverityColumn: GetString(lmEl, "severityColumn"),
                    DefaultSeverityNumber: lmEl.TryGetProperty("defaultSeverityNumber", out var dsn) && dsn.ValueKind == JsonValueKind.Number && dsn.TryGetInt32(out var dsnVal) ? dsnVal : 9,
                    SeverityScheme: GetString(lmEl, "severityScheme"),
                    ScopeColumn: GetString(lmEl, "scopeColumn"),
                    AttributeColumns: attrCols);
            }

            return new ParsedMapping
            {
                ResourceLevel     = GetString(root, "resourceLevel"),
                IdentifierColumn  = identifierColumn,
                IdentityKeyColumn = identityKeyColumn,
                NavigationPath    = navSteps,
                Attributes        = attrDict,
                LogMapping        = logMapping,
                TimestampColumn   = GetString(root, "timestampColumn")
            };
        }
        catch
        {
            // Any exception, including malformed JSON, gives the empty mapping, which Parse then
            // caches.
            return _empty;
        }
    }

    /// <summary>
    /// Property names match case-sensitively. Numbers, null, objects and arrays all yield null, not
    /// their text.
    /// </summary>
    private static string? GetString(System.Text.Json.JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static bool GetBool(System.Text.Json.JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return false;
        return v.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(v.GetString(), out var b) && b,
            _ => false
        };
    }

    private static int GetInt(System.Text.Json.JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return 0;
        switch (v.ValueKind)
        {
            case JsonValueKind.String:
                // "12" gives 12; "1.5" or "abc" gives 0.
                return int.TryParse(v.GetString(), out var s) ? s : 0;
            case JsonValueKind.Number:
                // TryGetInt32 fails for fractions and for values beyond int range, such as
                // 3000000000, which then give 0.
                return v.TryGetInt32(out var n) ? n : 0;
            default:
                return 0;
        }
    }
}

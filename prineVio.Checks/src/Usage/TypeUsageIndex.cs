/*
 * Builds one usage row per catalogue type by cross-referencing scripts, checks, alerts, resource
 * defaults and retirement maps, then appends synthetic rows for referenced type names that have no
 * catalogue entry. All inputs are first folded into lookup tables keyed by type id, AttributePath,
 * SourceColumn or type name. A single pass over the catalogue then reads those tables to fill each
 * row. Names and columns are compared case-insensitively, while the referrer lists inside missing
 * rows are de-duplicated case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace prineVio.Checks.Usage;

/// <summary>
/// Correlates the type catalogue with scripts, checks, alerts and resource defaults, and annotates
/// each type row with the declaration verdict, hierarchy-name result, and writer findings.
/// Type names that are referenced but have no catalogue row are grouped by distinct name and
/// reported as missing rows.
/// </summary>
public static class TypeUsageIndex
{
    /// <summary>
    /// Rows come back in catalogue order, followed by missing attribute rows and then missing
    /// metric rows, each sorted by name. The work is roughly types × checks, because each catalogue
    /// entry scans every parsed check.
    /// </summary>
    public static IReadOnlyList<TypeUsageRow> Build(
        IReadOnlyList<TypeCatalogueEntry> types,
        IReadOnlyList<ScriptUsageInfo> scripts,
        IReadOnlyList<CheckUsageInfo> checks,
        IReadOnlyList<AlertUsageInfo> alerts,
        IReadOnlyCollection<string> allResourceTypeNames,
        IReadOnlyDictionary<string, string> retiredAttributeTypes,
        IReadOnlyDictionary<string, string> retiredMetricTypes,
        IReadOnlyList<ResourceDefaultUsageInfo>? resourceDefaults = null)
    {
        // Every collection except resourceDefaults must be non-null; a null resourceDefaults is
        // treated as empty, so both seed and match counts become 0.
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(scripts);
        ArgumentNullException.ThrowIfNull(checks);
        ArgumentNullException.ThrowIfNull(alerts);
        ArgumentNullException.ThrowIfNull(allResourceTypeNames);
        ArgumentNullException.ThrowIfNull(retiredAttributeTypes);
        ArgumentNullException.ThrowIfNull(retiredMetricTypes);
        resourceDefaults ??= [];

        // Resource defaults reference attribute types only. Seeded = the default seeds this type;
        // matched = the default matches on this type.
        var seededBy = new Dictionary<int, HashSet<int>>();
        // Values are sets of ResourceDefaultId, so a default that lists the same type twice still
        // counts once toward ResourceDefaultSeedCount or ResourceDefaultMatchCount.
        var matchedBy = new Dictionary<int, HashSet<int>>();
        foreach (ResourceDefaultUsageInfo d in resourceDefaults)
        {
            foreach (int typeId in d.SeededAttributeTypeIds)
            {
                if (!seededBy.TryGetValue(typeId, out HashSet<int>? ids)) seededBy[typeId] = ids = new HashSet<int>();
                ids.Add(d.ResourceDefaultId);
            }
            foreach (int typeId in d.MatchAttributeTypeIds)
            {
                if (!matchedBy.TryGetValue(typeId, out HashSet<int>? ids)) matchedBy[typeId] = ids = new HashSet<int>();
                ids.Add(d.ResourceDefaultId);
            }
        }

        // Copying with an ignore-case comparer lets a catalogue name such as "CpuLoad" find a
        // retired key "cpuload". The copy constructor throws ArgumentException if the source holds
        // two keys that differ only in case.
        var retiredAttributes = new Dictionary<string, string>(retiredAttributeTypes, StringComparer.OrdinalIgnoreCase);
        var retiredMetrics = new Dictionary<string, string>(retiredMetricTypes, StringComparer.OrdinalIgnoreCase);

        // --- Kind-scoped writer sets: a metric-only output never counts as an attribute writer.
        var attributeWriters = new Dictionary<int, HashSet<int>>();
        var metricWriters = new Dictionary<int, HashSet<int>>();
        // Filled through AddWriter even though these are reads: script ids that list an attribute
        // type as required, later surfaced as RequiredByScriptCount.
        var requiredRead = new Dictionary<int, HashSet<int>>();

        // Identity links for the dual-write rule: AttributePath -> types written there.
        var attributeLinks = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        // Paths from every script share these two maps, so the dual-write rule spans scripts, not
        // just one script.
        var metricLinks = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

        // Type ids involved in a same-column conflict, kept per kind so the row lookup matches the
        // entry's Kind.
        var sameColumnAttributeTypes = new HashSet<int>();
        var sameColumnMetricTypes = new HashSet<int>();

        foreach (ScriptUsageInfo script in scripts)
        {
            // Within one script, several outputs targeting the same SourceColumn compete for it
            // (Changelog "Attribute-AttributePath Mismatch").
            var byColumn = new Dictionary<string, List<ScriptOutputInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (ScriptOutputInfo output in script.Outputs)
            {
                // A MetricOnly output is skipped here even if it carries an AttributeTypeId, but
                // its MetricTypeId is still recorded below.
                if (!output.MetricOnly && output.AttributeTypeId is int attributeTypeId)
                {
                    AddWriter(attributeWriters, attributeTypeId, script.ScriptId);
                    if (!string.IsNullOrEmpty(output.AttributePath))
                        AddLink(attributeLinks, output.AttributePath, attributeTypeId);
                }

                if (output.MetricTypeId is int metricTypeId)
                {
                    AddWriter(metricWriters, metricTypeId, script.ScriptId);
                    if (!string.IsNullOrEmpty(output.AttributePath))
                        AddLink(metricLinks, output.AttributePath, metricTypeId);
                }

                // Trimming and the ignore-case map make " Load " and "load" the same column; null,
                // empty or whitespace-only columns never join a group.
                string? column = output.SourceColumn?.Trim();
                if (!string.IsNullOrEmpty(column))
                {
                    if (!byColumn.TryGetValue(column, out List<ScriptOutputInfo>? group))
                        byColumn[column] = group = new List<ScriptOutputInfo>();
                    group.Add(output);
                }
            }

            // Required attribute types are recorded per script id, so a script listing a type
            // twice counts once.
            foreach (int required in script.RequiredAttributeTypeIds)
                AddWriter(requiredRead, required, script.ScriptId);

            // Groups are built per script, so two scripts sharing a column never conflict with
            // each other.
            foreach (List<ScriptOutputInfo> group in byColumn.Values)
            {
                if (group.Count < 2)
                    continue;

                // Example: on column "Load", one output resolves to "A:5" and one to "M:9", giving
                // two identities, so both type 5 and type 9 are flagged. Two outputs both
                // resolving to "A:5" give one identity and are skipped.
                var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ScriptOutputInfo output in group)
                    identities.Add(IdentityKey(output));

                // Outputs on one SourceColumn only conflict when they resolve to different identities.
                if (identities.Count < 2)
                    continue;

                // Each type id an output carries is flagged, including the metric id of an output
                // whose identity key came from its attribute id.
                foreach (ScriptOutputInfo output in group)
                {
                    if (!output.MetricOnly && output.AttributeTypeId is int attributeTypeId)
                        sameColumnAttributeTypes.Add(attributeTypeId);

                    if (output.MetricTypeId is int metricTypeId)
                        sameColumnMetricTypes.Add(metricTypeId);
                }
            }
        }

        // An AttributePath written both as an attribute and as a metric is a dual write for every
        // type linked to it.
        var dualReadAttributeTypes = new HashSet<int>();
        var dualReadMetricTypes = new HashSet<int>();
        // Example: path "cpu.load" maps to attribute types {3} here and metric types {7} in
        // metricLinks, so attribute 3 and metric 7 both get HasDualWrite.
        foreach ((string path, HashSet<int> attributeTypes) in attributeLinks)
        {
            if (!metricLinks.TryGetValue(path, out HashSet<int>? metricTypes))
                continue;

            foreach (int typeId in attributeTypes)
                dualReadAttributeTypes.Add(typeId);
            foreach (int typeId in metricTypes)
                dualReadMetricTypes.Add(typeId);
        }

        // Used to resolve CEL names to ids. If two catalogue rows of one kind share a name
        // ignoring case, the later row's id wins.
        var attributeIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var metricIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (TypeCatalogueEntry entry in types)
        {
            if (entry.Kind == TypeUsageKind.Attribute)
                attributeIdByName[entry.TypeName] = entry.TypeId;
            else
                metricIdByName[entry.TypeName] = entry.TypeId;
        }

        // Declared vs read: CEL registry references are name-only, so resolve them here once per
        // check; a name with no catalogue row resolves to nothing and therefore never contributes
        // a read.
        var referencesByCheck = new Dictionary<int, CelTypeReferences>();
        // The declared-name sets are built once per check so the per-type loop below does only
        // hash lookups.
        var parsedChecks = new List<(CheckUsageInfo Check, HashSet<string> Required, HashSet<string> Optional, HashSet<string> RequiredMetrics, HashSet<string> OptionalMetrics)>(checks.Count);
        foreach (CheckUsageInfo check in checks)
        {
            // The two resolvers return null for names not in the catalogue, which keeps unknown
            // names out of the read sets used at the row stage.
            referencesByCheck[check.CheckTypeId] = CelTypeReferenceExtractor.Extract(
                check.CelExpressions,
                name => attributeIdByName.TryGetValue(name, out int id) ? id : null,
                name => metricIdByName.TryGetValue(name, out int id) ? id : null);

            parsedChecks.Add((
                check,
                new HashSet<string>(check.RequiredAttributeNames, StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(check.OptionalAttributeNames, StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(check.RequiredMetricNames, StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(check.OptionalMetricNames, StringComparer.OrdinalIgnoreCase)));
        }

        // An alert with an attribute id is counted only under that id, even if it also has a
        // metric id. Alerts with neither id are kept and matched by name per row.
        var alertsByInputType = new Dictionary<int, int>();
        var alertsByInputMetric = new Dictionary<int, int>();
        var unresolvedAlerts = new List<AlertUsageInfo>();
        foreach (AlertUsageInfo alert in alerts)
        {
            if (alert.InputAttributeTypeId is int attributeTypeId)
                alertsByInputType[attributeTypeId] = alertsByInputType.GetValueOrDefault(attributeTypeId) + 1;
            else if (alert.InputMetricTypeId is int metricTypeId)
                alertsByInputMetric[metricTypeId] = alertsByInputMetric.GetValueOrDefault(metricTypeId) + 1;
            else
                unresolvedAlerts.Add(alert);
        }

        var rows = new List<TypeUsageRow>(types.Count);
        // Each entry's Kind selects which declared lists, read sets, writer maps and alert counts
        // apply; anything that is not Attribute is treated as metric.
        foreach (TypeCatalogueEntry entry in types)
        {
            bool isAttribute = entry.Kind == TypeUsageKind.Attribute;

            int requiredChecks = 0;
            int optionalChecks = 0;
            bool anyCheck = false;
            bool declaredAndRead = false;
            bool readNotDeclared = false;
            bool declaredNotRead = false;
            // Starts true and is cleared by any involved check that is not advanced. It only
            // affects the verdict when at least one check is involved.
            bool demotionBlocked = true;
            var blockedChecks = new List<string>();
            var readChecks = new List<string>();
            var unusedChecks = new List<string>();

            foreach ((CheckUsageInfo check, HashSet<string> required, HashSet<string> optional, HashSet<string> requiredMetrics, HashSet<string> optionalMetrics) in parsedChecks)
            {
                bool isRequired = isAttribute ? required.Contains(entry.TypeName) : requiredMetrics.Contains(entry.TypeName);
                bool isOptional = isAttribute ? optional.Contains(entry.TypeName) : optionalMetrics.Contains(entry.TypeName);
                bool declared = isRequired || isOptional;

                if (isRequired)
                    requiredChecks++;
                if (isOptional)
                    optionalChecks++;

                CelTypeReferences refs = referencesByCheck[check.CheckTypeId];
                bool read = isAttribute ? refs.AttributeTypeIds.Contains(entry.TypeId) : refs.MetricTypeIds.Contains(entry.TypeId);

                if (declared || read)
                {
                    anyCheck = true;

                    // Demotion stays blocked only while every involved check is advanced.
                    if (!check.IsAdvanced)
                        demotionBlocked = false;

                    // This is the case where one check lists the type as both required and
                    // optional; the read result does not matter here.
                    if (isRequired && isOptional)
                    {
                        declaredAndRead = true;
                        blockedChecks.Add(check.CheckTypeName);
                    }
                    else if (read && !declared)
                    {
                        // Read but never declared: a run-time KeyNotFoundException, even when a
                        // static check passed because the type exists in the catalogue.
                        readNotDeclared = true;
                        readChecks.Add(check.CheckTypeName);
                    }
                    else if (declared && !read && !check.IsAdvanced)
                    {
                        // Declared but never read: dead weight. Advanced checks opt out.
                        declaredNotRead = true;
                        unusedChecks.Add(check.CheckTypeName);
                    }
                }
            }

            // Verdict algebra; a type declared in both lists dominates every other signal.
            // Not applicable when no check mentions the type at all.
            var verdict = !anyCheck
                ? DeclarationVerdict.NotApplicable
                : declaredAndRead ? DeclarationVerdict.DeclaredInBothLists
                : readNotDeclared ? DeclarationVerdict.ReadButNotDeclared
                : declaredNotRead ? DeclarationVerdict.DeclaredButNotRead
                : demotionBlocked ? DeclarationVerdict.AdvancedDeclaredOnly
                : DeclarationVerdict.Agrees;

            // Only the list for the winning verdict is reported. Lower-priority disagreements on
            // the same type are dropped from the row.
            List<string> disagreeing = verdict switch
            {
                DeclarationVerdict.DeclaredInBothLists => blockedChecks,
                DeclarationVerdict.ReadButNotDeclared => readChecks,
                DeclarationVerdict.DeclaredButNotRead => unusedChecks,
                _ => new List<string>(),
            };

            // Id-based counts come first; name-matched alerts are then added regardless of Kind,
            // so an attribute and a metric sharing a name both count the same unresolved alert.
            int inputAlertCount = isAttribute
                ? alertsByInputType.GetValueOrDefault(entry.TypeId)
                : alertsByInputMetric.GetValueOrDefault(entry.TypeId);
            foreach (AlertUsageInfo alert in unresolvedAlerts)
            {
                if (string.Equals(alert.InputTypeName, entry.TypeName, StringComparison.OrdinalIgnoreCase))
                    inputAlertCount++;
            }

            // Counts distinct script ids per kind. An attribute written only by MetricOnly outputs
            // therefore shows 0 writers and HasNoWriter.
            int collectingScriptCount = isAttribute
                ? (attributeWriters.TryGetValue(entry.TypeId, out HashSet<int>? attributeCollectors) ? attributeCollectors.Count : 0)
                : (metricWriters.TryGetValue(entry.TypeId, out HashSet<int>? metricCollectors) ? metricCollectors.Count : 0);
            // Scripts only declare required attribute types, so metric rows always get 0.
            int requiredByScriptCount = isAttribute && requiredRead.TryGetValue(entry.TypeId, out HashSet<int>? requiredReaders) ? requiredReaders.Count : 0;

            // The suggested name, unavailable reason and match flag from this comparison fill the
            // three hierarchy columns of the row.
            HierarchyNameResult hierarchy = HierarchyName.Compare(entry.TypeName, entry.AppliesToResourceTypeNames, allResourceTypeNames);

            // HasMultipleWriters and HasNoWriter derive from collectingScriptCount. Distinct()
            // collapses a check name reported by several checks that share a CheckTypeName.
            rows.Add(new TypeUsageRow
            {
                Kind = entry.Kind,
                TypeId = entry.TypeId,
                TypeName = entry.TypeName,
                DisplayName = entry.DisplayName,
                Category = entry.Category,
                Unit = entry.Unit,
                DataType = entry.DataType,
                IsActive = entry.IsActive,
                RetentionDays = entry.RetentionDays,
                RefreshIntervalSeconds = entry.RefreshIntervalSeconds,
                CollectingScriptCount = collectingScriptCount,
                RequiredByScriptCount = requiredByScriptCount,
                AlertTypeCount = inputAlertCount,
                RequiredCheckCount = requiredChecks,
                OptionalCheckCount = optionalChecks,
                CompareRule = entry.CompareRule,
                CompareRationale = entry.CompareRationale,
                AppliesToResourceTypeCount = entry.AppliesToResourceTypeCount,
                Verdict = verdict,
                DisagreeingCheckNames = [.. disagreeing.Distinct()],
                HasMultipleWriters = collectingScriptCount > 1,
                HasDualWrite = isAttribute ? dualReadAttributeTypes.Contains(entry.TypeId) : dualReadMetricTypes.Contains(entry.TypeId),
                HasSameColumnDifferentTypes = isAttribute ? sameColumnAttributeTypes.Contains(entry.TypeId) : sameColumnMetricTypes.Contains(entry.TypeId),
                HasNoWriter = collectingScriptCount == 0,
                IsRetired = (isAttribute ? retiredAttributes : retiredMetrics).ContainsKey(entry.TypeName),
                SupersededBy = (isAttribute ? retiredAttributes : retiredMetrics).TryGetValue(entry.TypeName, out string? replacement) ? replacement : null,
                ComputedName = hierarchy.SuggestedName,
                ComputedNameUnavailableReason = hierarchy.Reason,
                NameMatchesHierarchy = hierarchy.Matches,
                IsSystem = entry.IsSystem,
                FrequentlyUsed = entry.FrequentlyUsed,
                ResourceDefaultSeedCount = isAttribute && seededBy.TryGetValue(entry.TypeId, out HashSet<int>? seeds) ? seeds.Count : 0,
                ResourceDefaultMatchCount = isAttribute && matchedBy.TryGetValue(entry.TypeId, out HashSet<int>? matches) ? matches.Count : 0,
            });
        }

        // References to type names that have no catalogue row, grouped by distinct typeName so one
        // mistyped name referenced from many places yields a single missing row.
        var knownAttributeTypes = new HashSet<string>(
            types.Where(t => t.Kind == TypeUsageKind.Attribute).Select(t => t.TypeName), StringComparer.OrdinalIgnoreCase);
        // Checked against declared names and alert input names to find references with no
        // catalogue row.
        var knownMetricTypes = new HashSet<string>(
            types.Where(t => t.Kind == TypeUsageKind.Metric).Select(t => t.TypeName), StringComparer.OrdinalIgnoreCase);

        var missingAttributes = new Dictionary<string, MissingReferences>(StringComparer.OrdinalIgnoreCase);
        var missingMetrics = new Dictionary<string, MissingReferences>(StringComparer.OrdinalIgnoreCase);

        // Get-or-create for a per-name bucket. The ignore-case dictionary keeps the first spelling
        // seen as the row's TypeName.
        static MissingReferences Sink(Dictionary<string, MissingReferences> sink, string name)
        {
            if (!sink.TryGetValue(name, out MissingReferences? bucket))
                sink[name] = bucket = new MissingReferences();
            return bucket;
        }

        // A name is missing only against its own kind, so a metric name listed under attribute
        // inputs becomes a missing attribute even if a metric row has it.
        foreach (CheckUsageInfo check in checks)
        {
            foreach (string name in check.RequiredAttributeNames)
            {
                if (!knownAttributeTypes.Contains(name))
                    Sink(missingAttributes, name).AddRequiredCheck(check.CheckTypeName);
            }

            foreach (string name in check.OptionalAttributeNames)
            {
                if (!knownAttributeTypes.Contains(name))
                    Sink(missingAttributes, name).AddOptionalCheck(check.CheckTypeName);
            }

            foreach (string name in check.RequiredMetricNames)
            {
                if (!knownMetricTypes.Contains(name))
                    Sink(missingMetrics, name).AddRequiredCheck(check.CheckTypeName);
            }

            foreach (string name in check.OptionalMetricNames)
            {
                if (!knownMetricTypes.Contains(name))
                    Sink(missingMetrics, name).AddOptionalCheck(check.CheckTypeName);
            }
        }

        // Alert names absent from both kinds always land in the metric group, whether or not the
        // alert also carried a type id. Null or empty names are ignored.
        foreach (AlertUsageInfo alert in alerts)
        {
            if (!string.IsNullOrEmpty(alert.InputTypeName) && !knownAttributeTypes.Contains(alert.InputTypeName) && !knownMetricTypes.Contains(alert.InputTypeName))
                Sink(missingMetrics, alert.InputTypeName).AddAlert(alert.AlertTypeName);
        }

        // Attribute rows are emitted before metric rows, each group ordered by name ignoring case.
        foreach ((TypeUsageKind kind, Dictionary<string, MissingReferences> grouped) in new[] { (TypeUsageKind.Attribute, missingAttributes), (TypeUsageKind.Metric, missingMetrics) })
        {
            foreach ((string name, MissingReferences references) in grouped.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Synthetic rows use TypeId 0, IsActive false and the NotApplicable verdict;
                // fields not set here keep their TypeUsageRow defaults.
                rows.Add(new TypeUsageRow
                {
                    Kind = kind,
                    TypeId = 0,
                    TypeName = name,
                    IsMissing = true,
                    IsActive = false,
                    RequiredCheckCount = references.RequiredChecks.Count,
                    OptionalCheckCount = references.OptionalChecks.Count,
                    AlertTypeCount = references.Alerts.Count,
                    MissingReferrers = references.Describe().ToList(),
                    Verdict = DeclarationVerdict.NotApplicable,
                });
            }
        }

        // Callers receive the List itself as an IReadOnlyList.
        return rows;
    }

    /// <summary>
    /// Two outputs that resolve to the same (Kind, type) target the same cell
    /// (Changelog "Attribute-AttributePath Mismatch").
    /// </summary>
    private static string IdentityKey(ScriptOutputInfo output)
    {
        // Priority mirrors the writer maps. Example: MetricOnly with AttributeTypeId 2 and
        // MetricTypeId 4 yields "M:4"; an output with neither id yields "P:" plus its path, so a
        // null path gives just "P:".
        if (!output.MetricOnly && output.AttributeTypeId is int attributeTypeId)
            return $"A:{attributeTypeId}";

        if (output.MetricTypeId is int metricTypeId)
            return $"M:{metricTypeId}";

        return $"P:{output.AttributePath}";
    }

    /// <summary>
    /// Get-or-create on the set keyed by type id; a script writing the same type through several
    /// outputs counts once.
    /// </summary>
    private static void AddWriter(Dictionary<int, HashSet<int>> writers, int typeId, int scriptId)
    {
        if (!writers.TryGetValue(typeId, out HashSet<int>? scripts))
        {
            scripts = new HashSet<int>();
            writers[typeId] = scripts;
        }

        scripts.Add(scriptId);
    }

    /// <summary>
    /// Same get-or-create pattern keyed by path, using the dictionary's ignore-case comparer.
    /// </summary>
    private static void AddLink(Dictionary<string, HashSet<int>> byPath, string path, int typeId)
    {
        if (!byPath.TryGetValue(path, out HashSet<int>? typeIds))
        {
            typeIds = new HashSet<int>();
            byPath[path] = typeIds;
        }

        typeIds.Add(typeId);
    }

    /// <summary>Distinct-by-name finding for a reference the type-based check could not resolve.</summary>
    private sealed class MissingReferences
    {
        /// <summary>
        /// Lists keep insertion order, so Describe lists referrers in the order checks and alerts
        /// were scanned.
        /// </summary>
        public List<string> RequiredChecks { get; } = new List<string>();

        public List<string> OptionalChecks { get; } = new List<string>();

        public List<string> Alerts { get; } = new List<string>();

        public void AddRequiredCheck(string name) => AddOnce(RequiredChecks, name);

        public void AddOptionalCheck(string name) => AddOnce(OptionalChecks, name);

        public void AddAlert(string name) => AddOnce(Alerts, name);

        /// <summary>
        /// Emits required-input checks, then optional-input checks, then alerts. A check naming the
        /// type in both lists appears twice.
        /// </summary>
        public IEnumerable<string> Describe() =>
            RequiredChecks.Select(c => $"check {c} (required input)")
                .Concat(OptionalChecks.Select(c => $"check {c} (optional input)"))
                .Concat(Alerts.Select(a => $"alert {a}"));

        /// <summary>
        /// List.Contains uses ordinal string equality, so "CheckA" and "checka" are both kept even
        /// though the bucket key ignores case.
        /// </summary>
        private static void AddOnce(List<string> list, string name)
        {
            if (!list.Contains(name))
                list.Add(name);
        }
    }
}

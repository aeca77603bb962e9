using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using prineVio.Contracts;

namespace prineVio.Core.Models;

/// <summary>
/// Desktop-free logic the compare pop-up needs, with no desktop client dependency.
/// </summary>
public static class ComparePresenter
{
    public const string ReFetchForAllAttributesNotice =
        "Re-running the comparison to show every attribute — this can take a moment for a large resource.";

    public const string DifferentTypesNotice =
        "Comparing resources of different types — results may be sparse. Pick resources of the same type for a like-for-like comparison.";

    public static bool SpansDifferentTypes(IEnumerable<int> resourceTypeIds)
    {
        ArgumentNullException.ThrowIfNull(resourceTypeIds);
        // Duplicate type ids collapse, so an empty selection, a single resource, or several of one
        // type all return false.
        return resourceTypeIds.Distinct().Count() > 1;
    }

    public static string DescribeSkippedResources(int skippedCount) =>
        $"{skippedCount} ticked resource(s) have nothing to compare and were left out.";

    public static string DescribeComparisonComplete(int differenceCount, int nodeCount) =>
        $"Comparison complete: {differenceCount} differing attributes across {nodeCount} objects.";

    public static string DescribeKind(int resourceTypeId, ReferenceDataCache referenceData)
    {
        ArgumentNullException.ThrowIfNull(referenceData);
        var localized = referenceData.GetResourceTypeName(resourceTypeId);
        // An empty or null localized name falls back to the OTel name for the same type.
        return string.IsNullOrEmpty(localized) ? referenceData.GetResourceTypeOTelName(resourceTypeId) : localized;
    }

    public static string DescribeIncompatibleSelection(string? kindA, string? nameA, string? kindB, string? nameB)
    {
        ArgumentNullException.ThrowIfNull(kindA);
        ArgumentNullException.ThrowIfNull(kindB);
        return DescribeObject(kindA, nameA) + " and " + DescribeObject(kindB, nameB) +
               " aren't the same kind of object, so there is nothing to line up side by side. Pick objects of the same kind — two hosts, or two databases.";
    }

    /// <summary>Returns the guidance for the first incompatible pair, or null when the selection is comparable.</summary>
    public static string? DescribeIncompatibleSelection(IReadOnlyList<Resource> selected,
        ReferenceDataCache referenceData)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(referenceData);
        for (var i = 0; i < selected.Count; i++)
        {
            for (var j = i + 1; j < selected.Count; j++)
            {
                // Pairs where either resource has no type are skipped rather than reported. Every
                // pair is checked, and only the first incompatible pair found produces a message.
                if (selected[i].ResourceTypeId is not { } first ||
                    selected[j].ResourceTypeId is not { } second ||
                    referenceData.AreComparableResourceTypes(first, second))
                    continue;
                return DescribeIncompatibleSelection(DescribeKind(first, referenceData), selected[i].Name,
                    DescribeKind(second, referenceData), selected[j].Name);
            }
        }

        return null;
    }

    private static string DescribeObject(string kind, string? name) =>
        string.IsNullOrEmpty(name) ? kind : kind + " '" + name + "'";

    /// <summary>A differences-only result is cheap to produce but useless when the caller asks for every attribute — hand back the columns to re-fetch with.</summary>
    public static bool TryGetRefetchGuids(WebComparisonResult? current, bool differencesOnlyRequested,
        out List<Guid> resourceGuids)
    {
        // A re-fetch is needed only when every attribute is wanted and the current result was
        // built differences-only. A null current result never needs one.
        if (!differencesOnlyRequested && current is { DifferencesOnly: true })
        {
            resourceGuids = current.Columns.Select(c => c.ResourceGuid).ToList();
            return true;
        }

        // On false, the out list is still non-null and empty, so callers can use it without a null
        // check.
        resourceGuids = new List<Guid>();
        return false;
    }

    /// <summary>
    /// A resource is comparable when it has a resource type AND that resource type has a LiveCompare
    /// definition. Resources without one can't be compared — the pop-up directs them to events instead.
    /// </summary>
    public static bool IsComparable(Resource resource, ReferenceDataCache refCache)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(refCache);
        return resource.ResourceTypeId is { } typeId && refCache.ResourceTypeHasCompareDefinition(typeId);
    }

    /// <summary>
    /// One cell's displayed text. Returns the raw text the renderer uses for truncation, and exposes
    /// nothing else - truncation is the renderer's job, not this method's.
    /// </summary>
    public static string FormatValue(WebAttributeRow row, int column, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(zone);
        // A column index outside the row's values is treated the same as a missing value.
        var raw = column >= 0 && column < row.Values.Count ? row.Values[column] : null;
        // A missing value shows as a dash, while an empty value stays empty. This keeps "absent"
        // and "blank" apart.
        if (raw == null) return "—";
        if (raw.Length == 0) return "";

        // Unparseable dates fall through to the raw text rather than guessing a conversion.
        if (IsDateTimeType(row.DataType) && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var raw2))
        {
            // This guards the conversion, which needs a UTC-kind value.
            var utc = raw2.Kind == DateTimeKind.Utc ? raw2 : DateTime.SpecifyKind(raw2, DateTimeKind.Utc);
            // The "g" format follows the current culture, not the invariant culture used for
            // parsing.
            return TimeZoneInfo.ConvertTimeFromUtc(utc, zone).ToString("g");
        }

        // Only non-date values get the unit. A parsed date has already returned.
        return string.IsNullOrEmpty(row.Unit) ? raw : raw + " " + row.Unit;
    }

    /// <summary>The rows actually shown - hiding children shows only the node's own rows, differences-only skips unchanged rows.</summary>
    public static IEnumerable<WebAttributeRow> VisibleRows(WebCompareNode node, bool hideChildren,
        bool differencesOnly)
    {
        ArgumentNullException.ThrowIfNull(node);
        IEnumerable<WebAttributeRow> rows =
            hideChildren ? node.Rows : node.DescendantsAndSelf().SelectMany(n => n.Rows);
        return differencesOnly ? rows.Where(r => r.IsDifferent) : rows;
    }

    /// <summary>A node's display label, flagging when it's missing from some columns.</summary>
    public static string NodeLabel(WebCompareNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // The label separator is two spaces. Example: "Orders  (in 2/3)".
        return node.IsMissingOnSome ? $"{node.Label}  (in {node.PresentCount}/{node.ColumnCount})" : node.Label;
    }

    /// <summary>A node's diff state, for a renderer to map into its own badge style.</summary>
    public static CompareNodeState NodeState(WebCompareNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Differences on the node itself outrank differences below it, so a node with both reports
        // DiffersHere.
        if (node.HasDifferencesHere) return CompareNodeState.DiffersHere;
        return node.HasDifferencesInSubtree ? CompareNodeState.DiffersInside : CompareNodeState.Clean;
    }

    /// <summary>
    /// The missing-from summary a "Not present" row shows. Lists the columns the object is absent
    /// from when it's missing from specific ones, falling back to a count.
    /// </summary>
    public static string DescribeMissingFrom(WebCompareNode node, IReadOnlyList<WebCompareColumn> columns)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(columns);
        // Columns beyond the length of PresentColumns count as present. A shorter flag list
        // therefore never reports them as missing.
        var missing = columns.Where((_, i) => i < node.PresentColumns.Count && !node.PresentColumns[i])
            .Select(c => c.Name).ToList();
        // With no missing names, this falls back to the counts, e.g. "Present on 3 of 3".
        return missing.Count > 0
            ? "Missing from: " + string.Join(", ", missing)
            : $"Present on {node.PresentCount} of {node.ColumnCount}";
    }

    /// <summary>A node's visible children, differences-only dropping clean subtrees entirely.</summary>
    public static IEnumerable<WebCompareNode> VisibleChildren(WebCompareNode node, bool differencesOnly)
    {
        ArgumentNullException.ThrowIfNull(node);
        // This relies on HasDifferencesInSubtree having been set when the tree was built. Nothing
        // here computes it.
        return differencesOnly ? node.Children.Where(c => c.HasDifferencesInSubtree) : node.Children;
    }

    /// <summary>A node a renderer should expand on first render - only a path to a difference is worth it.</summary>
    public static bool ShouldExpandByDefault(WebCompareNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.HasDifferencesInSubtree;
    }

    private static bool IsDateTimeType(string? dataType) =>
        string.Equals(dataType, "datetime", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(dataType, "date", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(dataType, "time", StringComparison.OrdinalIgnoreCase);
}

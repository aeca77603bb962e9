using System.Globalization;
using Alvavan.Shared.Logging;
using prineVio.Contracts;
using prineVio.Core.Interfaces;
using prineVio.Core.Models;

namespace prineVio.Data.Api;

/// <summary>
/// Lines resources of comparable types up side by side: each chosen resource is a column, the
/// tree below them is matched by type and name, and each node's attributes are pivoted into rows
/// with one value per column.
/// </summary>
public class CompareService : ICompareService
{
    /// <summary>The most nodes one comparison builds; past it the result is marked truncated.</summary>
    public const int MaxNodes = 2000;

    private readonly ApiQueryClient _client;
    private readonly ReferenceDataCache _refCache;
    private readonly ApiMapper _mapper;
    private readonly IAfLogger<CompareService> _logger;

    public CompareService(ApiQueryClient client, ReferenceDataCache refCache, ApiMapper mapper, IAfLogger<CompareService> logger)
    {
        _client = client;
        _refCache = refCache;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// Whether two values are the same for their data type: numbers by value, booleans by truth
    /// ("1"/"true"), dates by instant; anything else, and values that don't parse, as exact text.
    /// </summary>
    public static bool ValuesEqual(string a, string b, string? dataType)
    {
        // Identical text is equal for any data type, including values that don't parse.
        if (string.Equals(a, b, StringComparison.Ordinal)) return true;
        // The type name is trimmed and lowercased; a null or unknown type falls to default, where
        // texts that differ are never equal.
        switch (dataType?.Trim().ToLowerInvariant())
        {
            case "int" or "integer" or "long" or "bigint" or "decimal" or "double" or "float" or "number" or "numeric":
                // With Float and the invariant culture, "1", "1.0" and "1e0" are equal. A number
                // outside decimal's range does not parse, so it equals only identical text.
                return decimal.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && decimal.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && x == y;
            case "bool" or "boolean" or "bit":
                return ParseBool(a) is { } p && ParseBool(b) is { } q && p == q;
            case "datetime" or "date":
                // AdjustToUniversal compares instants, so the same moment written with different
                // offsets is equal.
                return DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)
                    && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var e) && d == e;
            default:
                return false;
        }
    }

    /// <summary>
    /// Gives null for text that is not a boolean (e.g. "yes"), so such a value equals only
    /// identical text. bool.TryParse ignores case and surrounding spaces.
    /// </summary>
    private static bool? ParseBool(string value) => value.Trim() switch
    {
        "1" => true,
        "0" => false,
        var text => bool.TryParse(text, out var parsed) ? parsed : null,
    };

    public async Task<List<Resource>> GetComparableResourcesAsync(int resourceTypeId, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        // Append keeps the asked-for type in the list even if it is not reported comparable with
        // itself; Distinct drops it if it is.
        var typeIds = _refCache.GetResourceTypes().Select(t => t.Id)
            .Where(id => _refCache.AreComparableResourceTypes(resourceTypeId, id))
            .Append(resourceTypeId).Distinct().ToList();
        var rows = await _client.DrainResourcesAsync(typeIds: typeIds, includeParentName: true, ct: ct);
        return _mapper.MapResources(rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase));
    }

    public async Task<WebComparisonResult?> CompareResourcesAsync(IReadOnlyList<Guid> resourceGuids, bool differencesOnly = true, CancellationToken ct = default)
    {
        await _refCache.EnsureLoadedAsync(ct);
        // Duplicates are dropped so one resource never takes two columns.
        var guids = resourceGuids.Distinct().ToList();
        var resources = new List<ApiResourceDto>();
        foreach (var guid in guids)
        {
            // One missing resource fails the whole comparison with null.
            if (await _client.GetResourceAsync(guid, ct) is not { } resource)
            {
                _logger.LogWarning("Compare: resource {Guid} was not found", guid);
                return null;
            }
            resources.Add(resource);
        }

        var result = new WebComparisonResult
        {
            DifferencesOnly = differencesOnly,
            Columns = resources.Select(r => new WebCompareColumn
            {
                ResourceGuid = r.ResourceGuid,
                Name = r.Name,
                ResourceTypeName = _refCache.GetResourceTypeName(r.ResourceTypeId),
            }).ToList(),
        };
        // Fewer than two distinct resources, none included, gives a refusal; the columns are still
        // filled.
        if (resources.Count < 2)
        {
            result.Refusal = "Choose at least two resources to compare.";
            return result;
        }
        // Every column is checked against the first only.
        if (resources.Skip(1).FirstOrDefault(r => !_refCache.AreComparableResourceTypes(resources[0].ResourceTypeId, r.ResourceTypeId)) is { } odd)
        {
            result.Refusal = $"{odd.Name} ({_refCache.GetResourceTypeName(odd.ResourceTypeId)}) cannot be compared with "
                + $"{resources[0].Name} ({_refCache.GetResourceTypeName(resources[0].ResourceTypeId)}).";
            return result;
        }

        var walk = new Walk(result);
        // Cells are nullable because deeper nodes hold null for columns that lack the object; at
        // the root all are present.
        result.Root = await BuildNodeAsync(walk, resources.Cast<ApiResourceDto?>().ToList(), "", 0, ct);
        result.AttributesConsidered = walk.Attributes;
        // Nodes never passes MaxNodes, so a tree of exactly MaxNodes nodes is also marked
        // truncated.
        result.Truncated = walk.Nodes >= MaxNodes;
        return result;
    }

    /// <summary>
    /// Counters shared by the whole recursion. Nodes counts every node built, including ones later
    /// dropped as having no differences.
    /// </summary>
    private sealed class Walk(WebComparisonResult result)
    {
        public WebComparisonResult Result { get; } = result;
        public int Nodes;
        public int Attributes;
    }

    /// <summary>One node: the same object across the columns (null where a column lacks it), its rows and its matched children.</summary>
    private async Task<WebCompareNode> BuildNodeAsync(Walk walk, List<ApiResourceDto?> cells, string parentPath, int depth, CancellationToken ct)
    {
        walk.Nodes++;
        // At least one cell is present: a child is built only for a key that some column has.
        var first = cells.First(c => c is not null)!;
        // The root's columns differ by name, so it is labelled by type.
        var label = depth == 0 ? _refCache.GetResourceTypeName(first.ResourceTypeId) : first.Name;
        var node = new WebCompareNode
        {
            Label = label,
            PathDisplay = parentPath.Length == 0 ? label : parentPath + " / " + label,
            ResourceTypeName = _refCache.GetResourceTypeName(first.ResourceTypeId),
            Depth = depth,
            PresentColumns = cells.Select(c => c is not null).ToList(),
            ResourceIds = cells.Select(c => c?.ResourceId).ToList(),
            PresentCount = cells.Count(c => c is not null),
            ColumnCount = cells.Count,
            FirstResourceGuid = first.ResourceGuid,
        };

        node.Rows = await BuildRowsAsync(walk, cells, node.PathDisplay, ct);

        // Children are matched across the columns by type and name.
        var childrenByColumn = new List<List<ApiResourceDto>>();
        foreach (var cell in cells)
            childrenByColumn.Add(cell is null ? [] : (await _client.GetChildrenPageAsync(cell.ResourceGuid, false, false, ct)).Items);
        // Keys are type id plus name, e.g. "7/Orders". Matching is case-sensitive while ordering
        // ignores case, so "Orders" and "orders" are two children.
        var keys = childrenByColumn.SelectMany(c => c).Select(Key).Distinct().OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var key in keys)
        {
            // Once the cap is reached, the remaining keys are skipped.
            if (walk.Nodes >= MaxNodes) break;
            // If one column holds two children with the same key, only the first is compared.
            var matched = childrenByColumn.Select(c => c.FirstOrDefault(r => Key(r) == key)).ToList();
            var child = await BuildNodeAsync(walk, matched, node.PathDisplay, depth + 1, ct);
            // A dropped child still counts toward MaxNodes.
            if (walk.Result.DifferencesOnly && !child.HasDifferencesInSubtree) continue;
            node.Children.Add(child);
        }

        node.HasDifferencesInSubtree = node.HasDifferencesHere || node.Children.Any(c => c.HasDifferencesInSubtree);
        // Rows are cut only after the subtree flag is set from this node and its children.
        if (walk.Result.DifferencesOnly) node.Rows = node.Rows.Where(r => r.IsDifferent).ToList();
        return node;
    }

    private static string Key(ApiResourceDto resource) => resource.ResourceTypeId + "/" + resource.Name;

    private async Task<List<WebAttributeRow>> BuildRowsAsync(Walk walk, List<ApiResourceDto?> cells, string path, CancellationToken ct)
    {
        var byColumn = new List<Dictionary<int, string>>();
        foreach (var cell in cells)
        {
            // Only the first 1000 attributes of each resource are read. When an attribute type
            // repeats, the last value wins.
            var attributes = cell is null ? [] : await _client.GetResourceAttributesAsync(cell.ResourceGuid, 0, 1000, ct);
            byColumn.Add(attributes.GroupBy(a => a.AttributeTypeId).ToDictionary(g => g.Key, g => g.Last().CoalesceDisplayValue()));
        }

        var rows = new List<WebAttributeRow>();
        foreach (var typeId in byColumn.SelectMany(c => c.Keys).Distinct().OrderBy(id => _refCache.GetAttributeTypeName(id)))
        {
            walk.Attributes++;
            var dataType = _refCache.GetAttributeTypeDataType(typeId);
            var values = byColumn.Select(c => c.TryGetValue(typeId, out var v) ? v : null).ToList();
            // Columns lacking the object are left out, so a missing object is no attribute
            // difference. E.g. present "10" and "10.0" as int give Same; "10" and null give Full.
            var present = values.Where((v, i) => cells[i] is not null).ToList();
            var diff = present.Any(v => v is null) ? DiffType.Full
                : present.Skip(1).All(v => ValuesEqual(present[0]!, v!, dataType)) ? DiffType.Same
                : DiffType.ValuesOnly;
            rows.Add(new WebAttributeRow
            {
                AttributeTypeId = typeId,
                AttributeName = _refCache.GetAttributeTypeOTelName(typeId),
                DisplayName = _refCache.GetAttributeTypeName(typeId),
                NodePath = path,
                DataType = dataType,
                Values = values,
                DiffType = diff,
                // Same rows have nothing to highlight; a differing row marks its odd cells out.
                CellStates = CompareCellClassifier.Classify(values, dataType,
                    diff == DiffType.Same ? DiffType.Same : diff == DiffType.Full ? DiffType.SequenceWithNulls : DiffType.Sequence, null),
            });
        }
        return rows;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Compare.Core.Models;

/// <summary>
/// Maps column name patterns to attribute descriptors.
/// </summary>
public class AttributeMapping
{
    /// <summary>
    /// Unique identifier for this mapping.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Pattern to match against column names. Supports wildcards (* for any characters).
    /// Examples: "size_*", "*_bytes", "avg_fragmentation_in_percent"
    /// </summary>
    [JsonPropertyName("columnPattern")]
    public string ColumnPattern { get; set; } = string.Empty;

    /// <summary>
    /// Descriptive name for this mapping.
    /// </summary>
    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }

    /// <summary>
    /// Whether to perform case-insensitive matching. Default: true.
    /// </summary>
    [JsonPropertyName("ignoreCase")]
    public bool IgnoreCase { get; set; } = true;

    /// <summary>
    /// Whether the pattern is matched as a wildcard pattern. Default: false.
    /// </summary>
    [JsonPropertyName("isWildcard")]
    public bool IsWildcard { get; set; }

    /// <summary>
    /// The ID of the mapped AttributeDescriptor.
    /// </summary>
    [JsonPropertyName("attributeTypeId")]
    public string AttributeTypeId { get; set; } = string.Empty;

    /// <summary>
    /// Optional full attribute path. If not specified, uses AttributeTypeId as path.
    /// Format: "ObjectName/AttributeType" or "Group1/Subgroup2/AttributeType".
    /// </summary>
    [JsonPropertyName("attributePath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AttributePath { get; set; }

    /// <summary>
    /// Whether this mapping is active.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Priority for resolution when multiple mappings match.
    /// Lower values take precedence.
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; } = 100;

    /// <summary>
    /// Gets the effective attribute path to use (AttributePath or AttributeTypeId).
    /// </summary>
    [JsonIgnore]
    public string EffectiveAttributePath => AttributePath ?? AttributeTypeId;

    /// <summary>
    /// Creates a new attribute mapping.
    /// </summary>
    public AttributeMapping() { }

    /// <summary>
    /// Creates a new attribute mapping with the specified values.
    /// </summary>
    public AttributeMapping(string columnPattern, string attributeTypeId, string? description = null)
    {
        ColumnPattern = columnPattern;
        AttributeTypeId = attributeTypeId;
        Description = description;
    }

    /// <summary>
    /// Resolves the attribute path for this mapping given an optional object name.
    /// </summary>
    /// <param name="objectName">Optional object name to prefix (e.g., database name).</param>
    /// <returns>Resolved attribute path.</returns>
    public string ResolveAttributePath(string? objectName = null)
    {
        var path = EffectiveAttributePath;

        if (!string.IsNullOrEmpty(objectName))
        {
            return $"{objectName}/{path}";
        }

        return path;
    }

    /// <summary>
    /// Checks if this mapping matches the given column name.
    /// </summary>
    /// <param name="columnName">The column name to check.</param>
    /// <returns>True if the mapping matches.</returns>
    public bool Matches(string columnName)
    {
        // Empty column names and empty patterns never match, whatever the other settings.
        if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(ColumnPattern))
        {
            return false;
        }

        if (!Enabled)
        {
            return false;
        }

        var comparison = IgnoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        if (IsWildcard)
        {
            // Convert wildcard pattern to a simple matching
            return MatchesWildcard(columnName, ColumnPattern, comparison);
        }
        else
        {
            return columnName.Equals(ColumnPattern, comparison);
        }
    }

    /// <summary>
    /// Simple wildcard matching supporting * for any characters.
    /// </summary>
    private static bool MatchesWildcard(string input, string pattern, StringComparison comparison)
    {
        // Convert to lowercase if case-insensitive
        if (comparison == StringComparison.OrdinalIgnoreCase)
        {
            input = input.ToLowerInvariant();
            pattern = pattern.ToLowerInvariant();
        }

        var inputIndex = 0;
        var patternIndex = 0;
        var starIndex = -1;
        var matchIndex = -1;

        // Greedy match with backtracking: on a mismatch after a '*', the star takes one more input
        // character and matching restarts just after it. '?' also matches any single character.
        // Example: "total_*_bytes" matches "total_data_bytes".
        while (inputIndex < input.Length)
        {
            if (patternIndex < pattern.Length &&
                (pattern[patternIndex] == '?' || pattern[patternIndex] == input[inputIndex]))
            {
                inputIndex++;
                patternIndex++;
            }
            else if (patternIndex < pattern.Length && pattern[patternIndex] == '*')
            {
                starIndex = patternIndex;
                matchIndex = inputIndex;
                patternIndex++;
            }
            else if (starIndex != -1)
            {
                patternIndex = starIndex + 1;
                matchIndex++;
                inputIndex = matchIndex;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars can match nothing, so "avg_fragmentation*" matches "avg_fragmentation"
        // itself.
        while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
        {
            patternIndex++;
        }

        return patternIndex == pattern.Length;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var disabled = Enabled ? "" : " [disabled]";
        return $"{ColumnPattern} → {AttributeTypeId}{disabled}";
    }
}

/// <summary>
/// Registry for attribute mappings with lookup capabilities.
/// </summary>
public static class AttributeMappingRegistry
{
    private static readonly List<AttributeMapping> _mappings = new();
    private static readonly object _lock = new();

    /// <summary>
    /// Gets all registered mappings ordered by priority (ascending).
    /// </summary>
    /// <returns>List of mappings ordered by priority.</returns>
    public static IReadOnlyList<AttributeMapping> GetAll()
    {
        lock (_lock)
        {
            // Returns a copy sorted by priority, so callers can iterate it without holding the
            // lock.
            return _mappings.OrderBy(m => m.Priority).ToList();
        }
    }

    /// <summary>
    /// Finds the AttributeDescriptor ID for a given column name.
    /// Returns the first matching mapping's AttributeTypeId, or null if no match.
    /// </summary>
    /// <param name="columnName">The column name to look up.</param>
    /// <returns>AttributeDescriptor ID or null if no mapping found.</returns>
    public static string? FindAttributeType(string columnName)
    {
        lock (_lock)
        {
            // OrderBy is a stable sort, so among mappings with equal priority the one added first
            // wins.
            foreach (var mapping in _mappings.OrderBy(m => m.Priority))
            {
                if (mapping.Matches(columnName))
                {
                    // This returns AttributeTypeId, not AttributePath or EffectiveAttributePath.
                    return mapping.AttributeTypeId;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Loads mappings from a collection.
    /// </summary>
    public static void LoadMappings(IEnumerable<AttributeMapping> mappings)
    {
        lock (_lock)
        {
            // The old list is cleared even when mappings is null, which leaves the registry empty.
            _mappings.Clear();
            if (mappings != null)
            {
                _mappings.AddRange(mappings);
            }
        }
    }

    /// <summary>
    /// Adds a new mapping.
    /// </summary>
    public static void AddMapping(AttributeMapping mapping)
    {
        lock (_lock)
        {
            // Duplicate Ids are not rejected; RemoveMapping then removes every copy, while
            // UpdateMapping only replaces the first one.
            _mappings.Add(mapping);
        }
    }

    /// <summary>
    /// Removes a mapping by ID.
    /// </summary>
    public static bool RemoveMapping(Guid id)
    {
        lock (_lock)
        {
            return _mappings.RemoveAll(m => m.Id == id) > 0;
        }
    }

    /// <summary>
    /// Updates an existing mapping.
    /// </summary>
    public static void UpdateMapping(AttributeMapping mapping)
    {
        lock (_lock)
        {
            var index = _mappings.FindIndex(m => m.Id == mapping.Id);
            // An Id that is not found is ignored, so nothing is added.
            if (index >= 0)
            {
                _mappings[index] = mapping;
            }
        }
    }

    /// <summary>
    /// Clears all mappings.
    /// </summary>
    public static void Clear()
    {
        lock (_lock)
        {
            _mappings.Clear();
        }
    }

    /// <summary>
    /// Returns a list of all mappings.
    /// </summary>
    public static List<AttributeMapping> ToList()
    {
        lock (_lock)
        {
            // Returns a copy in insertion order, not priority order, unlike GetAll.
            return new List<AttributeMapping>(_mappings);
        }
    }

    /// <summary>
    /// Returns the default mappings.
    /// </summary>
    public static List<AttributeMapping> GetDefaultMappings()
    {
        // Exact names use priority 10 so they are tried before wildcard patterns at 20; "rows" at
        // 11 follows "row_count" at 10.
        return new List<AttributeMapping>
        {
            // Specific mappings for common patterns
            new("row_count", "RowCount", "Maps row count columns") { Priority = 10 },
            new("rows", "RowCount", "Maps row count columns") { Priority = 11 },
            new("fragmentation", "Fragmentation", "Maps fragmentation columns") { Priority = 10 },
            new("avg_fragmentation*", "Fragmentation", "Maps fragmentation columns") { IsWildcard = true, Priority = 20 },
            new("size_bytes", "SizeBytes", "Maps size columns") { Priority = 10 },
            new("total_*_bytes", "SizeBytes", "Maps size columns") { IsWildcard = true, Priority = 20 },
            new("page_count", "PageCount", "Maps page count columns") { Priority = 10 },
            new("used_pages", "UsedPages", "Maps used page columns") { Priority = 10 },
            new("seeks", "Seeks", "Maps seek count columns") { Priority = 10 },
            new("scans", "Scans", "Maps scan count columns") { Priority = 10 },
            new("lookups", "Lookups", "Maps lookup count columns") { Priority = 10 },
            new("updates", "Updates", "Maps update count columns") { Priority = 10 },
        };
    }
}

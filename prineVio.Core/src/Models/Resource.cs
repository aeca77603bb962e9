using System.ComponentModel.DataAnnotations;
using prineVio.Contracts;
using prineVio.Core.Enums;

namespace prineVio.Core.Models;

public class Resource
{
    [StringLength(100)] public string Id { get; set; } = string.Empty;
    [StringLength(500)] public string Name { get; set; } = string.Empty;
    public ResourceType Type { get; set; }
    public ResourceStatus Status { get; set; } = ResourceStatus.Unknown;
    [StringLength(200)] public string TypeDisplayName { get; set; } = "";
    [StringLength(2000)] public string? Description { get; set; }
    public bool IsActive { get; set; } = true;

    // --- V2 fields ---
    public int ResourceId { get; set; }
    /// <summary>
    /// Null marks a resource with no store identity; IsStoreResource and RailScope's guid check
    /// both key off this.
    /// </summary>
    public Guid? ResourceGuid { get; set; }
    public int? ResourceTypeId { get; set; }
    [StringLength(200)] public string? ResourceTypeOTelName { get; set; }
    public Guid? ParentResourceGuid { get; set; }
    [StringLength(500)] public string? ParentResourceName { get; set; }
    public int? ResourceDefaultId { get; set; }
    public DateTime? DeactivatedAtUtc { get; set; }
    // --- V2 fields ---
    [StringLength(200)] public string? Location { get; set; }
    public DateTime? LastUpdatedAt { get; set; }
    public int OpenEventCount { get; set; }

    // MPS-473: lazy tree-child loading. The tree propagates scope and fetches a
    // node's children only when it is expanded, so a node's Children list starts
    // empty and is filled on demand. ChildrenLoaded flips true once a fetch ran
    // (whatever it returned), so the lazy loader fetches a node at most once.
    // ChildrenHasMore carries the take-N-plus-one flag so the "Show more"
    // affordance appears only when there are genuinely more children. The
    // ShowMore* members below are the synthetic "Show more" sentinel row.
    public bool ChildrenLoaded { get; set; }
    /// <summary>
    /// Set from a fetch of N plus one rows: true when the extra row came back, so more children
    /// exist beyond the N shown.
    /// </summary>
    public bool ChildrenHasMore { get; set; }
    /// <summary>
    /// Non-null only on the sentinel row, pointing at the node whose children it pages;
    /// ShowMoreForRoots marks the root-level sentinel instead.
    /// </summary>
    public Resource? ShowMoreFor { get; set; }
    public bool ShowMoreForRoots { get; set; }

    // MPS-548: whether the node has children before they are loaded.
    // null = undetermined; false = looked up, none; true = known to have some.
    public bool? HasChildrenHint { get; set; }

    public ResourceFacetSummary? FacetSummary { get; set; }
    public bool AttributesLoaded { get; set; }
    public bool EventsLoaded { get; set; }
    public bool MetricsLoaded { get; set; }
    public bool MappingsLoaded { get; set; }
    public bool LogsLoaded { get; set; }
    [MaxLength(50)] public string? TreeGroup { get; set; }
    public int? TreeGroupOrder { get; set; }
    public bool IsVirtualGroup { get; set; }
    /// <summary>MPS-533: whether the resource is shown in the tree; resources
    /// loaded without this information stay visible.</summary>
    public bool ShowsInTree { get; set; } = true;

    // --- MPS-232: GroupedGridHierarchy support ---
    public List<Resource> Children { get; set; } = new();
    /// <summary>
    /// Reflects only loaded children, so it stays false on an unexpanded node even when
    /// HasChildrenHint is true.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    // --- V2 store data (populated on detail load) ---
    public List<ResourceMetric> Metrics { get; set; } = new();
    public List<ResourceLog> Logs { get; set; } = new();
    public List<ResourceEvent> Events { get; set; } = new();
    public List<ResourceAttributeValue> StoreAttributes { get; set; } = new();
    public List<ResourceMapping> Mappings { get; set; } = new();
    public List<WorkItemSummaryDto> WorkItems { get; set; } = new();
    public List<WebMetricSeries> StoreMetrics { get; set; } = new();

    // MPS-246: Attribute helpers
    public Dictionary<string, object> ProductDetails { get; set; } = new();
    public Dictionary<string, object> Properties { get; set; } = new();
    public Dictionary<string, object> Attributes { get; set; } = new();
    public Dictionary<string, string> Tags { get; set; } = new();
    public bool HasAttributes => Attributes.Count > 0;
    /// <summary>
    /// Matches the OTel name ignoring case and returns the first hit, so with duplicates the
    /// earlier list entry wins; null when none matches.
    /// </summary>
    public string? GetStoreAttribute(string otelName) =>
        StoreAttributes.FirstOrDefault(a => string.Equals(a.AttributeTypeOTelName, otelName, StringComparison.OrdinalIgnoreCase))?.DisplayValue;

    // MPS-246: Work item helpers
    public bool HasWorkItems => WorkItems.Count > 0;

    // MPS-246: Store identity helpers
    public bool IsStoreResource => ResourceGuid.HasValue;

    /// <summary>
    /// Stamped at construction in UTC, so a deserialised instance keeps this value unless the
    /// payload overrides it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

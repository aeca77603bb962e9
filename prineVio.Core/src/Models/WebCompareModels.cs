using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace prineVio.Core.Models;

/// <summary>
/// A node in the compare tree - either a composite group (database, schema, table...) or a single object
/// compared across resources. Missing from some columns is first-class, not an error.
/// </summary>
public class WebCompareNode
{
    [StringLength(200)] public string Label { get; set; } = "";

    [StringLength(1000)] public string PathDisplay { get; set; } = "";

    [StringLength(300)] public string ResourceTypeName { get; set; } = "";

    public int Depth { get; set; }

    /// <summary>Same length as the comparison's columns; false where this object is missing from that resource.</summary>
    public List<bool> PresentColumns { get; set; } = new();

    /// <summary>Same length as the comparison's columns; the resource's id, null where missing. Lets the host page resolve a row back to a resource.</summary>
    public List<int?> ResourceIds { get; set; } = new();

    public int PresentCount { get; set; }

    public int ColumnCount { get; set; }

    public List<WebAttributeRow> Rows { get; set; } = new();

    public List<WebCompareNode> Children { get; set; } = new();

    /// <summary>
    /// Uses the stored PresentCount and ColumnCount, not PresentColumns, so the builder must keep
    /// them consistent. For example, 2 present of 3 columns means this node is missing on some.
    /// </summary>
    public bool IsMissingOnSome => PresentCount < ColumnCount;

    /// <summary>This node's rows, or any node below it, has a difference - so the section is worth opening.</summary>
    public bool HasDifferencesInSubtree { get; set; }

    /// <summary>This node's own rows differ - including rows that exist on only one side.</summary>
    public bool HasDifferencesHere => PresentCount < ColumnCount || Rows.Any(r => r.IsDifferent);

    public Guid? FirstResourceGuid { get; set; }

    /// <summary>
    /// Pre-order traversal: the node comes first, then each child's subtree in list order. Every
    /// node is re-yielded through each enclosing iterator, so the cost grows with tree depth.
    /// </summary>
    public IEnumerable<WebCompareNode> DescendantsAndSelf()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var node in child.DescendantsAndSelf())
                yield return node;
    }
}

/// <summary>
/// The result of comparing a set of resources. Built by the host from its walk-state mirror, rendered
/// by the standalone UI. The web sibling of desktop CompareResult - same diff model, web-native types.
/// </summary>
public class WebComparisonResult
{
    public List<WebCompareColumn> Columns { get; set; } = new();

    public WebCompareNode? Root { get; set; }

    [StringLength(1000)] public string? Refusal { get; set; }

    /// <summary>Rows were capped.</summary>
    public bool Truncated { get; set; }

    /// <summary>The view the caller asked for - rows equal across every column were dropped before rendering.</summary>
    public bool DifferencesOnly { get; set; }

    /// <summary>The walk's own attribute total - authoritative when a node cap stopped node-building.</summary>
    public int AttributesConsidered { get; set; }

    /// <summary>
    /// None of these counts is cached. Each read walks the whole tree again, so reading all five
    /// walks it five times.
    /// </summary>
    public int NodeCount => AllNodes.Count();
    public int TotalAttributes => AllRows.Count();
    /// <summary>
    /// Counts by IsDifferent rather than DiffType, so these three counts need not add up to
    /// TotalAttributes.
    /// </summary>
    public int DifferenceCount => AllRows.Count(r => r.IsDifferent);
    public int SameCount => AllRows.Count(r => r.DiffType == DiffType.Same);
    public int NotComparedCount => AllRows.Count(r => r.DiffType == DiffType.NotCompared);

    public IEnumerable<WebCompareNode> AllNodes =>
        Root != null ? Root.DescendantsAndSelf() : Array.Empty<WebCompareNode>();

    /// <summary>
    /// Rows of every node, from the root down. When a node cap applied, this can be fewer than
    /// AttributesConsidered.
    /// </summary>
    public IEnumerable<WebAttributeRow> AllRows => AllNodes.SelectMany(n => n.Rows);
}

using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Alvavan.Shared.Utility;

/// <summary>
/// A trie of a table's indexes by their key columns: the root holds the indexes with no key
/// columns (heaps), each child extends its parent's key by one column, and each node holds the
/// indexes whose key is exactly its path (IndexesAtThisLevel) and those whose key extends it
/// (IndexesBelowThisLevel). Indexes with the same key at one node are duplicates; an index above
/// another one on the same path is overlapped by it.
/// </summary>
public class IndexTreeNode
{
    private readonly IndexTreeNode? _parent;

    private IndexTreeNode(IndexTreeNode? parent, string? columnName)
    {
        _parent = parent;
        ColumnName = columnName;
    }

    /// <summary>The key column this node adds to its parent's path; null at the root.</summary>
    public string? ColumnName { get; }

    public List<IndexTreeNode> Children { get; } = new();
    public List<Index> IndexesAtThisLevel { get; } = new();
    public List<Index> IndexesBelowThisLevel { get; } = new();

    public static IndexTreeNode CreateIndexTree(List<Index> indexes)
    {
        var root = new IndexTreeNode(null, null);
        foreach (Index index in indexes)
        {
            IndexTreeNode node = root;
            foreach (string column in index.ColumnNames)
            {
                node.IndexesBelowThisLevel.Add(index);
                IndexTreeNode? child = node.Children.FirstOrDefault(c => c.ColumnName == column);
                if (child == null)
                {
                    child = new IndexTreeNode(node, column);
                    node.Children.Add(child);
                }
                node = child;
            }
            node.IndexesAtThisLevel.Add(index);
        }
        return root;
    }

    /// <summary>Takes an index off this node and off the lists of the nodes above it.</summary>
    public void RemoveIndex(Index index)
    {
        IndexesAtThisLevel.Remove(index);
        for (IndexTreeNode? node = _parent; node != null; node = node._parent)
            node.IndexesBelowThisLevel.Remove(index);
    }

    /// <summary>
    /// Puts <paramref name="newIndex"/> in the place of <paramref name="oldIndex"/> in every node
    /// below this one and above it (the new index has the same key columns).
    /// </summary>
    public void ReplaceInChildNode(Index oldIndex, Index newIndex)
    {
        foreach (IndexTreeNode child in Children)
            child.ReplaceBelow(oldIndex, newIndex);
        for (IndexTreeNode? node = _parent; node != null; node = node._parent)
            Replace(node.IndexesBelowThisLevel, oldIndex, newIndex);
    }

    private void ReplaceBelow(Index oldIndex, Index newIndex)
    {
        Replace(IndexesAtThisLevel, oldIndex, newIndex);
        Replace(IndexesBelowThisLevel, oldIndex, newIndex);
        foreach (IndexTreeNode child in Children)
            child.ReplaceBelow(oldIndex, newIndex);
    }

    private static void Replace(List<Index> list, Index oldIndex, Index newIndex)
    {
        int at = list.IndexOf(oldIndex);
        if (at >= 0)
            list[at] = newIndex;
    }
}

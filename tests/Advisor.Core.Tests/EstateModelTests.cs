/*
 * Tests the index model on the shared estate: whether one index's keys lead another's, the tree
 * that groups indexes by their leading key columns, and server-type detection from edition and
 * version text. The tree test also shows how removing and replacing an index in a node keeps the
 * ancestors' lists in step.
 */
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Sql;
using Alvavan.Shared.Utility;
using Xunit;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Tests;

public class EstateModelTests
{
    [Fact]
    public void An_index_contains_another_when_that_ones_keys_lead_its_own()
    {
        var estate = new Estate();
        Index ab = estate.AddIndex("IX_ab", Index.Types.NONCLUSTERED, ["a", "b"]);
        Index abc = estate.AddIndex("IX_abc", Index.Types.NONCLUSTERED, ["a", "b", "c"]);
        Index ba = estate.AddIndex("IX_ba", Index.Types.NONCLUSTERED, ["b", "a"]);

        // [a,b] leads [a,b,c], so abc contains ab, and an index contains itself. ab lacks c, so it
        // does not contain abc. ba has the same keys as ab in another order, which does not count,
        // so key order matters.
        Assert.True(abc.ContainsSameColumnsOrMore(ab));
        Assert.True(ab.ContainsSameColumnsOrMore(ab));
        Assert.False(ab.ContainsSameColumnsOrMore(abc));
        Assert.False(ba.ContainsSameColumnsOrMore(ab));
    }

    [Fact]
    public void The_index_tree_groups_indexes_by_key_prefix_and_keeps_its_lists_in_step()
    {
        var estate = new Estate();
        // A heap has no key columns, so it stays at the root instead of under any child node.
        Index heap = estate.AddIndex("", Index.Types.HEAP, []);
        Index a = estate.AddIndex("IX_a", Index.Types.NONCLUSTERED, ["a"]);
        Index ab1 = estate.AddIndex("IX_ab1", Index.Types.NONCLUSTERED, ["a", "b"]);
        Index ab2 = estate.AddIndex("IX_ab2", Index.Types.NONCLUSTERED, ["a", "b"], "z");
        Index c = estate.AddIndex("IX_c", Index.Types.NONCLUSTERED, ["c"]);

        IndexTreeNode root = IndexTreeNode.CreateIndexTree(estate.Table.Indexes!);

        Assert.Equal([heap], root.IndexesAtThisLevel);
        // The root's list of indexes below it holds every keyed index, in the order they were
        // added.
        Assert.Equal([a, ab1, ab2, c], root.IndexesBelowThisLevel);
        // Children[0] is the node for leading key a, and Children[1] is the node for c.
        IndexTreeNode nodeA = root.Children[0];
        Assert.Equal([a], nodeA.IndexesAtThisLevel);
        Assert.Equal([ab1, ab2], nodeA.IndexesBelowThisLevel);
        IndexTreeNode nodeAB = Assert.Single(nodeA.Children);
        // ab1 and ab2 share the keys a,b and sit in one node even though ab2 also includes z, so
        // included columns do not split nodes.
        Assert.Equal([ab1, ab2], nodeAB.IndexesAtThisLevel);
        Assert.Equal([c], root.Children[1].IndexesAtThisLevel);

        // Removing the index from the deepest node also removes it from the below-lists of nodeA
        // and the root.
        nodeAB.RemoveIndex(ab1);
        Assert.Equal([ab2], nodeAB.IndexesAtThisLevel);
        Assert.Equal([ab2], nodeA.IndexesBelowThisLevel);
        Assert.DoesNotContain(ab1, root.IndexesBelowThisLevel);

        // Replacing through the parent swaps the clone into the child node's list and into the
        // root's below-list, and the old object drops out of both.
        var merged = (Index)ab2.Clone();
        nodeA.ReplaceInChildNode(ab2, merged);
        Assert.Equal([merged], nodeAB.IndexesAtThisLevel);
        Assert.Contains(merged, root.IndexesBelowThisLevel);
        Assert.DoesNotContain(ab2, root.IndexesBelowThisLevel);
    }

    [Fact]
    public void Server_kinds_come_from_edition_and_version_and_fall_in_their_sets()
    {
        // The version picks the type: 15 gives 2019, 10.50 gives 2008 R2 while 10.0 gives 2008, 9
        // gives 2005 and 16 gives 2022. The "SQL Azure" edition gives AzureDb at version 12.
        Assert.Same(ServerType.SqlServer2019, SqlUtil.WorkOutServerTypeFromVersion("Enterprise Edition (64-bit)", "15.0.4345.5"));
        Assert.Same(ServerType.SqlServer2008R2, SqlUtil.WorkOutServerTypeFromVersion("Standard Edition", "10.50.6000.34"));
        Assert.Same(ServerType.SqlServer2008, SqlUtil.WorkOutServerTypeFromVersion("Standard Edition", "10.0.6000.29"));
        Assert.Same(ServerType.SqlServer2005, SqlUtil.WorkOutServerTypeFromVersion("Express Edition", "9.00.5000.00"));
        Assert.Same(ServerType.SqlServer2022, SqlUtil.WorkOutServerTypeFromVersion("Developer Edition", "16.0.1000.6"));
        Assert.Same(ServerType.AzureDb, SqlUtil.WorkOutServerTypeFromVersion("SQL Azure", "12.0.2000.8"));

        // Besides version order, Azure is kept out of ONWARDS_FROM_2008, and AZURE_ONLY holds
        // nothing but AzureDb.
        Assert.Contains(ServerType.SqlServer2019, ServerType.ONWARDS_FROM_2016);
        Assert.DoesNotContain(ServerType.SqlServer2014, ServerType.ONWARDS_FROM_2016);
        Assert.DoesNotContain(ServerType.SqlServer2005, ServerType.ONWARDS_FROM_2008);
        Assert.DoesNotContain(ServerType.AzureDb, ServerType.ONWARDS_FROM_2008);
        Assert.Equal([ServerType.AzureDb], ServerType.AZURE_ONLY);
    }
}

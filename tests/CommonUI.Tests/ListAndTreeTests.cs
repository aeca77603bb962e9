/*
 * Exercises the library's list and tree controls, each hosted in a visible form through Ui.Show so
 * that handles exist and events fire. It covers tri-state checkbox propagation and selection by
 * path or user object on the tree, locked items in the checked list, the empty-list watermark and
 * virtual rows, and column-click sorting on the list view.
 */
using System.Reflection;
using CommonUI.Components;
using CommonUI.Misc;

namespace CommonUI.Tests;

public class ListAndTreeTests
{
    [Fact]
    public void TriStateTreeMarksAParentMixedUntilAllItsChildrenAreChecked()
    {
        // InitializeCheckboxStates runs only after every node is added, so that each node starts
        // with a state image. The assertions read the tri-state result from StateImageIndex as
        // well as from Checked.
        var tree = new AfTreeView { CheckBoxesTriStateAuto = true };
        using Form host = Ui.Show(tree);
        var server = new AfTreeNode("server", "srv-1");
        var master = new AfTreeNode("master");
        var msdb = new AfTreeNode("msdb");
        server.Nodes.Add(master);
        server.Nodes.Add(msdb);
        tree.Nodes.Add(server);
        tree.InitializeCheckboxStates();

        // With one of two children checked, the parent shows the Mixed image while its own Checked
        // stays false. Only when both children are checked does the parent show Checked and report
        // true.
        master.Checked = true;
        Assert.Equal((int)AfTreeView.CheckedState.Mixed, server.StateImageIndex);
        Assert.False(server.Checked);
        msdb.Checked = true;
        Assert.Equal((int)AfTreeView.CheckedState.Checked, server.StateImageIndex);
        Assert.True(server.Checked);

        // All three nodes are checked at this point, so Invert leaves every one of them unchecked.
        tree.SelectRows(SelectMode.Invert);
        Assert.False(master.Checked || msdb.Checked || server.Checked);

        // A path is the node texts joined by backslashes from the root. A path that names a node
        // that does not exist returns false.
        Assert.True(tree.SelectNodeForPath(@"server\msdb"));
        Assert.Same(msdb, tree.SelectedAfNode);
        // srv-1 is the second argument given to the server node's constructor, so selecting by
        // user object lands on that node.
        Assert.True(tree.SetSelectedUserObject("srv-1"));
        Assert.Same(server, tree.SelectedNode);
        Assert.False(tree.SelectNodeForPath(@"server\tempdb"));
    }

    [Fact]
    public void CheckedListKeepsLockedItemsAsTheyAre()
    {
        var list = new AfCheckedListBox();
        using Form host = Ui.Show(list);
        list.Items.AddRange(["master", "msdb", "model"]);
        // msdb is locked, so SelectMode.All checks only master and model. Once msdb is enabled and
        // checked by hand, Invert clears all three.
        list.DisableItem("msdb");

        list.SelectRows(SelectMode.All);
        Assert.Equal(new[] { "master", "model" }, list.CheckedItems.Cast<string>());
        list.EnableItem("msdb");
        list.SetItemChecked(1, true);
        list.SelectRows(SelectMode.Invert);
        Assert.Empty(list.CheckedItems);
    }

    [Fact]
    public void DataListShowsItsWatermarkOnlyWhileEmptyAndHandsOutVirtualRows()
    {
        var list = new AfDataListView { View = View.Details };
        using Form host = Ui.Show(list);
        list.SetWaterMarkText("No differences");
        // The watermark is the only Label among the list's own child controls, and it is visible
        // while the list has no rows.
        Label watermark = list.Controls.OfType<Label>().Single();
        Assert.True(watermark.Visible);
        Assert.Equal("No differences", watermark.Text);

        list.Columns.Add("Name");
        list.RetrieveVirtualItem += (_, e) => e.Item = new ListViewItem("row " + e.ItemIndex);
        list.VirtualMode = true;
        list.VirtualListSize = 3;
        // UpdateEmptyState is called after VirtualListSize becomes 3, and that hides the
        // watermark.
        list.UpdateEmptyState();
        Assert.False(watermark.Visible);
        Assert.Equal("row 2", list.GetVirtualItem(2).Text);
    }

    [Fact]
    public void ListViewSortsByTheClickedColumnAndReversesOnASecondClick()
    {
        var list = new AfListView { View = View.Details };
        using Form host = Ui.Show(list);
        list.Columns.Add("Name");
        list.Columns.Add("Size");
        foreach (var (name, size) in new[] { ("b", "9"), ("a", "10"), ("c", "2") })
            list.Items.Add(new ListViewItem([name, size]));

        // OnColumnClick is not public on ListView, so the test reaches it through reflection to
        // act out header clicks.
        MethodInfo click = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        string[] Order() => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

        // The first click on a column sorts ascending and a second click on the same column
        // reverses the order. A click on another column starts ascending again.
        click.Invoke(list, [new ColumnClickEventArgs(1)]);
        Assert.Equal(new[] { "a", "c", "b" }, Order()); // "10" < "2" < "9": the sizes sort as text
        click.Invoke(list, [new ColumnClickEventArgs(1)]);
        Assert.Equal(new[] { "b", "c", "a" }, Order());
        click.Invoke(list, [new ColumnClickEventArgs(0)]);
        Assert.Equal(new[] { "a", "b", "c" }, Order());
    }
}

using System;
using System.Collections;
using System.Windows.Forms;
using Alvavan.Shared.Logging;

namespace CommonUI.Components;

/// <summary>
/// Custom listview object to minimize subsequent effort.
/// </summary>
public class AfListView : ListView
{
    /// <summary>
    /// Index of the column currently sorted; -1 until the first header click.
    /// </summary>
    private int sortColumn = -1;

    /// <summary>
    /// Initializes a new instance of the <see cref="AfListView" /> class.
    /// Constructor.
    /// </summary>
    public AfListView()
    {
        // Set default properties
        HideSelection = false;

        // Add event handlers
        ColumnClick += listView_ColumnClick;

        // Create an empty ImageList to avoid an error
        ImageList imageListSmall = new ImageList();
        // Gives the column header images an image list to reference; without it setting ImageIndex
        // on a header could fail.
        SmallImageList = imageListSmall;
    }
    /// <summary>
    /// When the mouse moves with the mouse down select the item under it
    /// </summary>
    /// <param name="e">Event data about the MouseMove event</param>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Uses the current button state, so dragging only ever adds items to the selection.
        if (MouseButtons == MouseButtons.Left)
        {
            // Get the item under the mouse
            ListViewItem hoveredItem = HitTest(e.Location).Item;
            if (hoveredItem is not null)
            {
                hoveredItem.Selected = true;
            }
        }

        base.OnMouseMove(e);
    }

    /// <summary>
    /// Process keyboard shortcuts
    /// </summary>
    /// <param name="e">Data about the keyboard press</param>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.A && e.Control)
        {
            // Select all
            SelectRows(false, true);
        }
        else if (e.KeyCode == Keys.I && e.Control)
        {
            // Invert the selection
            SelectRows(true, false);
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Select rows - can be none (false, false), all (false, true) or invert (true, false)
    /// </summary>
    /// <param name="selectInvert">True to invert</param>
    /// <param name="selectAll">True to select all</param>
    public void SelectRows(bool selectInvert, bool selectAll)
    {
        // Each change of Selected raises selection events, so large lists fire one event per row.
        for (int row = 0; row < Items.Count; row++)
        {
            if (selectInvert)
            {
                Items[row].Selected = !Items[row].Selected;
            }
            else
            {
                Items[row].Selected = selectAll;
            }
        }
    }

    /// <summary>
    /// The listview column has been clicked - sort according to corresponding column
    /// </summary>
    /// <param name="sender">Standard argument passed to all event handlers</param>
    /// <param name="e">Data about the event</param>
    private void listView_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Reset the images
        foreach (ColumnHeader column in Columns)
        {
            // Clears the sort marker on every column so only the clicked one shows it.
            column.ImageIndex = -1;
            column.TextAlign = HorizontalAlignment.Left;
        }

        // Find the clicked column
        ColumnHeader col = Columns[e.Column];

        SharedLogger.LogDebug("Image index = " + col.ImageIndex.ToString());

        // A new column, or the same column after descending, starts ascending; a second click on
        // the same column switches to descending.
        if (e.Column != sortColumn || Sorting == SortOrder.Descending)
        {
            // We are sorting a new column or sorting in descending order
            sortColumn = e.Column;

            // Sort in ascending order.
            Sorting = SortOrder.Ascending;
            col.ImageIndex = 0;
            col.TextAlign = HorizontalAlignment.Right;
        }
        else
        {
            // We are sorting the same column again
            Sorting = SortOrder.Descending;
            col.ImageIndex = 1;
            col.TextAlign = HorizontalAlignment.Right;
        }

        // Create an instance of a ListView column sorter and assign it 
        // to the ListView control.
        ListViewItemComparer? s_sorter = new(e.Column, Sorting);
        // Assigning the sorter triggers a sort, and Sort() sorts again with it.
        ListViewItemSorter = s_sorter;

        // Custom sort the ListView items using the custom sort.
        Sort();
    }
}

/// <summary>
/// Sorting Objects for AfListView
/// </summary>
internal class ListViewItemComparer : IComparer
{
    /// <summary>
    /// Compares the text of subitem col ordinally, so numbers sort as text: "10" comes before "9".
    /// </summary>
    private int col;
    private SortOrder order;

    public ListViewItemComparer()
    {
        col = 0;
        order = SortOrder.Ascending;
    }
    public ListViewItemComparer(int column, SortOrder order)
    {
        col = column;
        this.order = order;
    }
    public int Compare(object? x, object? y)
    {
        // Every row needs at least col + 1 subitems or indexing throws.
        int returnVal = -1;

        // Use the comparer object
        returnVal = string.Compare(((ListViewItem)x!).SubItems[col].Text, ((ListViewItem)y!).SubItems[col].Text, StringComparison.Ordinal);

        // Determine whether the sort order is descending.
        if (order == SortOrder.Descending)
        {
            // Invert the value returned by String.Compare.
            returnVal *= -1;
        }

        return returnVal;
    }
}

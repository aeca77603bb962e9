/*
 * A ListView that shows a centred watermark label while it has no items, opens an optional context
 * menu on right-click or the Apps key, and selects whole rows while dragging with the left button
 * held. OnMouseDown records the press point, OnMouseMove reads it to pick the row range, and
 * OnMouseUp resets it to -1, which stops drag selection. Watermark changes only take effect once
 * the handle exists, and callers must call UpdateEmptyState after changing Items.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CommonUI.Components;

public class AfDataListView : ListView
{
    /// <summary>
    /// AfObjectListView.SelectRows takes these values, and any value other than All or Invert
    /// clears the selection there.
    /// </summary>
    public enum SelectMode
    {
        All = 0,
        Clear = 1,
        Invert = 2
    }

    /// <summary>
    /// Lets ShowContextMenu be run through Control.Invoke on the control's thread.
    /// </summary>
    private delegate void ShowContextMenuDelegate(Point p);

    /// <summary>
    /// -1 means no left-button press is being tracked; OnMouseMove requires both values above -1.
    /// </summary>
    private int mousePressedX = -1;
    private int mousePressedY = -1;
    /// <summary>
    /// Created lazily by EnsureEmptyState on first use and reused after that.
    /// </summary>
    private Label? emptyState = null;
    private string waterMarkText = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public ContextMenuStrip? ItemContextMenu { get; set; }

    public string GetWaterMarkText()
    {
        return waterMarkText;
    }

    public void SetWaterMarkText(string value)
    {
        waterMarkText = value;
        UpdateEmptyState();
    }

    public AfDataListView()
    {
        BackColor = SystemColors.Control;

        HeaderStyle = ColumnHeaderStyle.Nonclickable;
        UseCompatibleStateImageBehavior = false;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // UpdateEmptyState does nothing before the handle exists, so a watermark set earlier is
        // applied here.
        UpdateEmptyState();
    }

    // Call this when ListView items change (e.g., after loading data)
    public void UpdateEmptyState()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        // For example, text "No data" with 0 items shows the label, while the same text with 3
        // items hides it.
        if (waterMarkText.Length > 0 && Items.Count == 0)
        {
            Label state = EnsureEmptyState();
            state.Text = waterMarkText;
            // The list's colour and font are copied on every update so the label follows later
            // changes.
            state.BackColor = BackColor;
            state.Font = Font;
            state.Visible = true;
            state.BringToFront();
        }
        else if (emptyState is not null)
        {
            emptyState.Visible = false;
        }
    }

    private Label EnsureEmptyState()
    {
        if (emptyState is not null)
        {
            return emptyState;
        }

        // Fill docking covers the whole client area, and UseMnemonic false shows '&' literally.
        Label state = new()
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SystemColors.ControlDark,
            UseMnemonic = false,
            Visible = false,
        };

        Controls.Add(state);
        emptyState = state;
        return state;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            Point location = e.Location;
            // Invoke runs ShowContextMenu synchronously, and the point stays in client coordinates
            // as ContextMenuStrip.Show(this, p) expects.
            _ = base.Invoke(new ShowContextMenuDelegate(ShowContextMenu), location);
        }

        base.OnMouseClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Check for  Apps key (context menu key)
        if (e.KeyCode == Keys.Apps)
        {
            // GetFocusedItem: retrieves the item that currently has focus.
            ListViewItem? focusedItem = FocusedItem;
            if (focusedItem is not null)
            {
                // Get the bounding rectangle of the focused item.
                Rectangle itemBounds = focusedItem.Bounds;
                // Calculate the point directly beneath the item.
                // bottom-left corner of that rectangle.
                int menuX = itemBounds.X;
                // For an item at X=4, Y=40 with height 17, the menu opens at (4, 57).
                int menuY = itemBounds.Bottom;
                Point menuLocation = new(menuX, menuY);
                _ = Invoke(new ShowContextMenuDelegate(ShowContextMenu), menuLocation);
            }
        }
        base.OnKeyUp(e);
    }

    private void ShowContextMenu(Point p)
    {
        if (ItemContextMenu is null)
        {
            return;
        }

        ItemContextMenu.Show(this, p);

        if (!ItemContextMenu.Visible)
        {
            ItemContextMenu.Show(this, p);
        }
    }

    private void CancelDrag()
    {
        mousePressedX = -1;
        mousePressedY = -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // This reads the static current button state rather than e.Button.
        if (MouseButtons == MouseButtons.Left)
        {
            Point point = e.Location;
            mousePressedX = point.X;
            mousePressedY = point.Y;
        }

        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        CancelDrag();
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && mousePressedX > -1 && mousePressedY > -1)
        {
            // To ensure that only full lines can be selected, begin-number y of the selected area is x the top edge
            // the bottom edge of the starting number y to end-number y
            ListViewItem? selectedItem1 = GetItemAt(mousePressedX, mousePressedY);
            ListViewItem? selectedItem2 = GetItemAt(e.X, e.Y);
            // If the press point or the pointer is not over an item, for example below the last
            // row, nothing changes on this move.
            if (selectedItem1 is null || selectedItem2 is null)
            {
                return;
            }

            int index1 = selectedItem1.Index;
            int index2 = selectedItem2.Index;
            // The swap makes upward drags work: a press on row 7 with the pointer on row 3 selects
            // rows 3 to 7.
            if (index2 < index1)
            {
                (index1, index2) = (index2, index1);
            }

            // This loop only sets Selected to true and never clears rows outside the range.
            for (int i = index1; i <= index2; i++)
            {
                // The row between is marked as selected
                Items[i].Selected = true;
            }
        }

        base.OnMouseMove(e);
    }
    public ListViewItem GetVirtualItem(int index)
    {
        // The RetrieveVirtualItem event is raised directly, and the item that handlers assigned to
        // the args is returned.
        RetrieveVirtualItemEventArgs e = new(index);
        OnRetrieveVirtualItem(e);
        return e.Item;
    }
}

/*
 * Extends the checked list box with per-item disabling, a watermark label shown while the list is
 * empty, keyboard shortcuts for checking rows in bulk, and a context menu for the item under the
 * pointer or the selected item. Disabled items are tracked in a set of item objects; OnItemCheck
 * rejects their check changes, and OnDrawItem paints them with a greyed checkbox. Each change to
 * the item list, the watermark text or the handle queues one deferred UpdateEmptyState call, which
 * shows or hides a single docked label.
 */
using CommonUI.Misc;

namespace CommonUI.Components
{
    public class AfCheckedListBox : CheckedListBox
    {
        [System.ComponentModel.DesignerSerializationVisibility(
                                  System.ComponentModel.DesignerSerializationVisibility.Content)]
        public ContextMenuStrip ItemContextMenu { get; set; }

        /// <summary>
        /// Items are matched by the object's own equality, so two equal items share one disabled
        /// state.
        /// </summary>
        private HashSet<object> disabledObjects = [];

        private string waterMarkText = "";

        private const int LB_ADDSTRING = 0x0180;
        private const int LB_INSERTSTRING = 0x0181;
        private const int LB_DELETESTRING = 0x0182;
        private const int LB_RESETCONTENT = 0x0184;

        /// <summary>
        /// Created lazily by EnsureEmptyState and kept as a child control for the life of the list.
        /// </summary>
        private Label emptyState;
        /// <summary>
        /// Set while an UpdateEmptyState call is queued, so several list changes in a row produce
        /// only one refresh.
        /// </summary>
        private bool emptyStateRefreshPending;

        public AfCheckedListBox()
        : base()
        {
            CheckOnClick = true;
            MouseDown += AfCheckedListBox_MouseDown;
        }

        private void AfCheckedListBox_MouseDown(object sender, MouseEventArgs e)
        {
            // A right-click first selects the row under the pointer, so the menu acts on that row;
            // clicks below the last row give a negative index and show no menu.
            if (e.Button == MouseButtons.Right)
            {
                int item = IndexFromPoint(e.Location);
                if (item >= 0)
                {
                    SelectedIndex = item;
                    ShowContextMenu(e.Location);
                }
            }
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            // Refreshes that were asked for before the handle existed were dropped, so a watermark
            // set in the designer first appears here.
            QueueEmptyStateRefresh();
        }

        public void DisableItem(object o)
        {
            disabledObjects.Add(o);
        }

        public void EnableItem(object o)
        {
            disabledObjects.Remove(o);
        }

        [System.ComponentModel.DesignerSerializationVisibility(
                   System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public string WaterMarkText
        {
            get { return waterMarkText; }
            set
            {
                waterMarkText = value;
                QueueEmptyStateRefresh();
            }
        }

        protected override void WndProc(ref Message m)
        {
            // The base call runs first so the item has already been added or removed when the
            // refresh is queued; these are the Win32 list box messages that change the item
            // collection.
            base.WndProc(ref m);
            switch (m.Msg)
            {
                case LB_ADDSTRING:
                case LB_INSERTSTRING:
                case LB_DELETESTRING:
                case LB_RESETCONTENT:
                    QueueEmptyStateRefresh();
                    break;
            }
        }

        /// <summary>
        /// Each SetItemCheckState call passes through OnItemCheck, so disabled items keep their
        /// state.
        /// </summary>
        public void checkAll(CheckState newState)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                SetItemCheckState(i, newState);
            }
        }

        public void UpdateEmptyState()
        {
            // Cleared first so that a list change made after this point can queue a fresh refresh.
            emptyStateRefreshPending = false;
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // The label is shown only when the watermark is non-empty and the list has no items;
            // for example, adding a first item hides it.
            if (!(waterMarkText.Length > 0 && Items.Count == 0))
            {
                if (emptyState is not null)
                {
                    emptyState.Visible = false;
                }
                return;
            }

            Label state = EnsureEmptyState();
            state.Text = waterMarkText;
            // Copies the list's colour and font each time, so later changes to them carry over to
            // the label.
            state.BackColor = BackColor;
            state.Font = Font;
            state.Visible = true;
            state.BringToFront();
        }

        private Label EnsureEmptyState()
        {
            if (emptyState is not null)
            {
                return emptyState;
            }

            // Docked to fill the client area over the empty list; UseMnemonic is off so an '&' in
            // the watermark appears as itself.
            Label label = new()
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = SystemColors.ControlDark,
                UseMnemonic = false,
                Visible = false
            };
            Controls.Add(label);
            emptyState = label;
            return label;
        }

        private void QueueEmptyStateRefresh()
        {
            if (emptyStateRefreshPending || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            emptyStateRefreshPending = true;
            try
            {
                // BeginInvoke defers the update until the current message has been handled and the
                // item count is settled.
                BeginInvoke(new Action(UpdateEmptyState));
            }
            catch (ObjectDisposedException)
            {
                // The control was disposed in the meantime, so the flag is reset and nothing is
                // queued.
                emptyStateRefreshPending = false;
            }
        }

        public void SelectRows(SelectMode mode)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                switch (mode)
                {
                    case SelectMode.All:
                        SetItemCheckState(i, CheckState.Checked);
                        break;
                    case SelectMode.Clear:
                        SetItemCheckState(i, CheckState.Unchecked);
                        break;
                    // Any mode other than All or Clear inverts each row; Indeterminate rows are
                    // left as they are.
                    default:
                        if (GetItemCheckState(i) == CheckState.Checked)
                        {
                            SetItemCheckState(i, CheckState.Unchecked);
                        }
                        else if (GetItemCheckState(i) == CheckState.Unchecked)
                        {
                            SetItemCheckState(i, CheckState.Checked);
                        }
                        break;
                }
            }
        }

        protected override void OnItemCheck(ItemCheckEventArgs ice)
        {
            object o = Items[ice.Index];

            if (disabledObjects.Contains(o))
            {
                // Setting the new value back to the current one cancels the change for disabled
                // items, whether it came from a click or from code.
                ice.NewValue = ice.CurrentValue;
            }

            base.OnItemCheck(ice);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 means there is no item to draw, so the base class handles it.
            if (e.Index == -1)
            {
                base.OnDrawItem(e);
                return;
            }
            
            object o = Items[e.Index];

            if (disabledObjects.Contains(o))
            {
                System.Windows.Forms.VisualStyles.CheckBoxState cbState;
                CheckState chk = GetItemCheckState(e.Index);
                switch(chk)
                {
                    case CheckState.Checked:          cbState = System.Windows.Forms.VisualStyles.CheckBoxState.CheckedDisabled; break;
                    case CheckState.Indeterminate:    cbState = System.Windows.Forms.VisualStyles.CheckBoxState.MixedDisabled; break;
                    default:                          cbState = System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedDisabled; break;
                }

                Size glyph = System.Windows.Forms.CheckBoxRenderer.GetGlyphSize(e.Graphics, cbState);
                // The glyph is drawn one pixel in from the corner; the text area starts glyph
                // width plus 3 pixels across, so with a 13-pixel glyph the text begins at X + 16.
                System.Windows.Forms.CheckBoxRenderer.DrawCheckBox(e.Graphics,
                            new Point(e.Bounds.X + 1, e.Bounds.Y + 1),
                            new Rectangle(new Point(e.Bounds.X + glyph.Width + 3, e.Bounds.Y),
                                            new Size(e.Bounds.Width - glyph.Width, e.Bounds.Height)),
                            o.ToString(), Font, TextFormatFlags.Default, false,
                            cbState);
            }
            else
            {
                base.OnDrawItem(e);
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.A))
            {
                SelectRows(SelectMode.All);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.I))
            {
                SelectRows(SelectMode.Invert);
                return true;
            }
            else if (keyData == (Keys.Control | Keys.Oem5))
            {
                SelectRows(SelectMode.Clear);
                return true;
            }
            else if (keyData == (Keys.Apps))
            {
                // The menu opens at the bottom-left corner of the selected row; the key is
                // consumed even when no row is selected.
                int row = SelectedIndex;
                if (row > -1)
                {
                    Rectangle bounds = GetItemRectangle(row);
                    int x = bounds.X;
                    int y = bounds.Bottom;
                    ShowContextMenu(new Point(x, y));
                }
                return true;
            }

            return base.ProcessDialogKey(keyData);
        }

        private void ShowContextMenu(Point p)
        {
            if (ItemContextMenu == null)
                return;

            ItemContextMenu.Show(this, p);
            // One more Show call is made only if the menu is still not visible after the first.
            if (!ItemContextMenu.Visible)
            {
                ItemContextMenu.Show(this, p);
            }
        }
    }
}

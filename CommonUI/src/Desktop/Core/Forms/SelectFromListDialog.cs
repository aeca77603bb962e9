/*
 * Lets the user pick one or several items from a list in a modal dialog. ShowSelectionDialog
 * stores the caller's items as objects, and the Load handler copies them into the list box. On an
 * OK close, the FormClosing handler refuses an empty choice and otherwise records the chosen items
 * in selection, which is cast back to T for the caller. In single-selection mode a double-click
 * accepts the item through the same closing checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CommonUI.Components;
using Common.UtilityDialogs;

namespace Desktop.Core.Forms
{
    public partial class SelectFromListDialog : AfDialog
    {
        public SelectFromListDialog()
        {
            InitializeComponent();

            AcceptButton = aaButtonOk1;
            CancelButton = aaButtonCancel1;
        }

        /// <summary>
        /// Filled before ShowDialog and read only by the Load handler.
        /// </summary>
        private List<object> list;
        /// <summary>
        /// Stays null unless an OK close passed validation.
        /// </summary>
        private List<object> selection;

        private void AfSelectFromListDialog_Load(object sender, EventArgs e)
        {
            afListBox.ListBox.MouseDoubleClick += ListBox_MouseDoubleClick;

            if (list != null)
            {
                foreach (var o in list)
                {
                    afListBox.Items.Add(o);
                }
            }
        }

        private void AfSelectFromListDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                // Weird .net stuff here, see ListBox.SelectedObjectCollection

                if (afListBox.SelectionMode == SelectionMode.One)
                {
                    object o = afListBox.SelectedItem;

                    if (o == null)
                    {
                        MsgDialog.ShowError("You must select an item.");
                        e.Cancel = true;
                        return;
                    }

                    // Wrapped in a list so both selection modes hand back the same shape.
                    selection = new List<object> {o};
                }
                else
                {
                    ListBox.SelectedObjectCollection c = afListBox.SelectedItems;

                    if (c == null || c.Count == 0)
                    {
                        MsgDialog.ShowError("You must select at least one.");
                        e.Cancel = true;
                        return;
                    }

                    // Copied into a plain list so ShowSelectionDialog can cast each item back to
                    // T.
                    selection = new List<object>();

                    foreach (object o in c)
                    {
                        selection.Add(o);
                    }
                }
            }
        }

        public static T SelectOneFromList<T>(string title, List<T> list)
        {
            List<T> selection = ShowSelectionDialog(title, list, SelectionMode.One);

            // A cancelled dialog, or one closed without a selection, yields default(T).
            if (selection == null || selection.Count == 0)
            {
                return default(T);
            }

            return selection[0];
        }

        public static List<T> SelectMultipleFromList<T>(string title, List<T> list)
        {
            return ShowSelectionDialog(title, list, SelectionMode.MultiExtended);
        }

        private static List<T> ShowSelectionDialog<T>(string title, List<T> list, SelectionMode mode)
        {
            using ( var a = new SelectFromListDialog() )
            {

                a.Text = title;
                a.afListBox.SelectionMode = mode;

                // Items are held as object so one non-generic dialog can show any T; the cast back
                // on return works because the chosen items are the same objects taken from this
                // list.
                a.list = list.Select(s => (object) s).ToList();

                if (a.ShowDialog() != DialogResult.OK || a.selection == null)
                {
                    return null;
                }

                return a.selection.Select(o => (T) o).ToList();
            }
        }

        private void ListBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (afListBox.SelectionMode == SelectionMode.One)
            {
                // Closing with OK still runs FormClosing, which records the double-clicked item as
                // the selection.
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}

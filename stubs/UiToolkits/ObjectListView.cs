// Stand-in for ObjectListView (namespace BrightIdeasSoftware), a ListView that shows a list of
// objects, which no package registry serves. A plain ListView in details mode whose rows are built
// from each column's AspectName, read from the row object by reflection; only the members that
// CommonUI calls.
using System.Collections;
using System.Reflection;

namespace BrightIdeasSoftware
{
    public class OLVColumn : ColumnHeader
    {
        public string AspectName { get; set; } = "";
        public bool FillsFreeSpace { get; set; }
        /// <summary>
        /// This stub only stores CheckBoxes and never reads it, so cells stay text; the real
        /// OLVColumn shows the column's values as check boxes when it is true.
        /// </summary>
        public bool CheckBoxes { get; set; }
        public bool IsVisible { get; set; } = true;
        public int LastDisplayIndex { get; set; } = -1;

        /// <summary>The aspect's value as text; a dotted name ("Server.Name") walks nested members.</summary>
        internal string GetText(object? row)
        {
            if (string.IsNullOrEmpty(AspectName)) return row?.ToString() ?? "";
            object? value = row;
            foreach (string part in AspectName.Split('.'))
            {
                if (value == null) break;
                Type type = value.GetType();
                PropertyInfo? property = type.GetProperty(part);
                value = property != null ? property.GetValue(value) : type.GetField(part)?.GetValue(value);
            }
            return value?.ToString() ?? "";
        }
    }

    public class ObjectListView : ListView
    {
        private IEnumerable _objects = new ArrayList();
        private readonly Label _emptyLabel = new() { AutoSize = true, ForeColor = SystemColors.GrayText, Visible = false };

        public ObjectListView()
        {
            View = View.Details;
            Controls.Add(_emptyLabel);
        }

        /// <summary>
        /// Nothing in this stub reads AllColumns, so a column's IsVisible and LastDisplayIndex
        /// change nothing on screen, unlike the real list, which rebuilds its shown columns from
        /// AllColumns.
        /// </summary>
        public List<OLVColumn> AllColumns { get; } = new();
        public OLVColumn? PrimarySortColumn { get; set; }
        public SortOrder PrimarySortOrder { get; set; }
        /// <summary>
        /// Only stored here; the real list word-wraps the header text when this is true.
        /// </summary>
        public bool HeaderWordWrap { get; set; }

        /// <summary>The message shown in the middle of the list while it has no rows.</summary>
        public string EmptyListMsg
        {
            get => _emptyLabel.Text;
            set
            {
                _emptyLabel.Text = value;
                UpdateEmptyMessage();
            }
        }

        public virtual IEnumerable Objects
        {
            get => _objects;
            set
            {
                _objects = value ?? new ArrayList();
                BuildRows();
            }
        }

        public int SelectedIndex
        {
            get => SelectedIndices.Count > 0 ? SelectedIndices[0] : -1;
            set
            {
                SelectedIndices.Clear();
                if (value >= 0 && value < Items.Count) Items[value].Selected = true;
            }
        }

        public IList SelectedObjects
        {
            get => SelectedItems.Cast<ListViewItem>().Select(item => item.Tag).ToList();
            set
            {
                var wanted = new HashSet<object>(value.Cast<object>());
                foreach (ListViewItem item in Items) item.Selected = item.Tag != null && wanted.Contains(item.Tag);
            }
        }

        public void SelectAll()
        {
            foreach (ListViewItem item in Items) item.Selected = true;
        }

        public void CheckObject(object rowObject) => SetChecked(rowObject, _ => true);
        public void UncheckObject(object rowObject) => SetChecked(rowObject, _ => false);
        public void ToggleCheckObject(object rowObject) => SetChecked(rowObject, isChecked => !isChecked);

        /// <summary>Reads the given objects' aspects again into their rows.</summary>
        public void RefreshObjects(IList objects)
        {
            var changed = new HashSet<object>(objects.Cast<object>());
            BeginUpdate();
            foreach (ListViewItem item in Items)
            {
                if (item.Tag != null && changed.Contains(item.Tag)) FillRow(item, item.Tag);
            }
            EndUpdate();
        }

        // The layout is the subclass's to save; the plain list keeps none of its own.
        public virtual byte[] SaveState() => [];
        /// <summary>
        /// This stub applies nothing and always returns false; the real ObjectListView restores the
        /// column layout from the bytes that SaveState gave.
        /// </summary>
        public virtual bool RestoreState(byte[] state) => false;

        private void SetChecked(object rowObject, Func<bool, bool> next)
        {
            foreach (ListViewItem item in Items)
            {
                if (Equals(item.Tag, rowObject)) item.Checked = next(item.Checked);
            }
        }

        private void BuildRows()
        {
            BeginUpdate();
            Items.Clear();
            foreach (object row in _objects)
            {
                var item = new ListViewItem { Tag = row };
                FillRow(item, row);
                Items.Add(item);
            }
            EndUpdate();
            UpdateEmptyMessage();
        }

        private void FillRow(ListViewItem item, object row)
        {
            List<OLVColumn> columns = Columns.OfType<OLVColumn>().ToList();
            while (item.SubItems.Count > 1) item.SubItems.RemoveAt(1);
            item.Text = columns.Count > 0 ? columns[0].GetText(row) : row?.ToString() ?? "";
            foreach (OLVColumn column in columns.Skip(1)) item.SubItems.Add(column.GetText(row));
        }

        private void UpdateEmptyMessage()
        {
            _emptyLabel.Visible = Items.Count == 0 && _emptyLabel.Text.Length > 0;
            _emptyLabel.Location = new Point(Math.Max(0, (ClientSize.Width - _emptyLabel.Width) / 2), Math.Max(0, (ClientSize.Height - _emptyLabel.Height) / 2));
        }

        /// <summary>Columns that fill free space share the width the other columns leave.</summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            List<OLVColumn> fillers = Columns.OfType<OLVColumn>().Where(column => column.FillsFreeSpace).ToList();
            if (fillers.Count > 0)
            {
                int fixedWidth = Columns.Cast<ColumnHeader>().Where(column => !fillers.Contains(column)).Sum(column => column.Width);
                int share = Math.Max(30, (ClientSize.Width - fixedWidth) / fillers.Count);
                foreach (OLVColumn column in fillers) column.Width = share;
            }
            UpdateEmptyMessage();
        }
    }
}

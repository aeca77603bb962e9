/*
 * Builds Krypton context menus through chained calls. Consecutive items at one level go into a
 * shared item group; a separator, heading or BeginGroup closes that group, so the next item opens
 * a new one. AddSubMenu adds a parent item and returns a new level that fills the sub-item
 * collection of that item, while the original level keeps its own open group.
 */
using Krypton.Toolkit;

namespace CommonUI.Components
{
    public class AfContextMenu : KryptonContextMenu
    {
        private readonly AfContextMenuLevel _root;

        public AfContextMenu()
        : base()
        {
            // The root level writes straight into this menu's Items collection.
            _root = new AfContextMenuLevel(Items);
        }

        public AfContextMenu AddItem(string text, EventHandler? onClick = null, bool enabled = true,
            Image? image = null, object? tag = null)
        {
            _root.AddItem(text, onClick, enabled, image, tag);
            return this;
        }

        public AfContextMenu AddItem(KryptonContextMenuItem item)
        {
            _root.AddItem(item);
            return this;
        }

        public AfContextMenu BeginGroup()
        {
            _root.BeginGroup();
            return this;
        }

        public AfContextMenu AddSeparator()
        {
            _root.AddSeparator();
            return this;
        }

        public AfContextMenu AddHeading(string text)
        {
            _root.AddHeading(text);
            return this;
        }

        /// <summary>
        /// Returns the child level rather than this menu, so the chain continues inside the
        /// submenu.
        /// </summary>
        public AfContextMenuLevel AddSubMenu(string text, Image? image = null, object? tag = null)
        {
            return _root.AddSubMenu(text, image, tag);
        }

        public void ClearItems()
        {
            Items.Clear();
            // Without the reset, later items would go into a group that is no longer in Items.
            _root.Reset();
        }
    }

    public sealed class AfContextMenuLevel
    {
        private readonly KryptonContextMenuCollection _target;
        /// <summary>
        /// The group that new items join; null means the next item creates a new group at the end
        /// of the target.
        /// </summary>
        private KryptonContextMenuItems? _openGroup;

        internal AfContextMenuLevel(KryptonContextMenuCollection target)
        {
            _target = target;
        }

        public AfContextMenuLevel AddItem(string text, EventHandler? onClick = null,
            bool enabled = true, Image? image = null, object? tag = null)
        {
            KryptonContextMenuItem item = new(text) { Enabled = enabled };
            if (image is not null)
            {
                item.Image = image;
            }
            if (tag is not null)
            {
                item.Tag = tag;
            }
            if (onClick is not null)
            {
                item.Click += onClick;
            }
            CurrentGroup().Items.Add(item);
            return this;
        }

        public AfContextMenuLevel AddItem(KryptonContextMenuItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            CurrentGroup().Items.Add(item);
            return this;
        }

        public AfContextMenuLevel BeginGroup()
        {
            _openGroup = null;
            return this;
        }

        public AfContextMenuLevel AddSeparator()
        {
            // Added straight to the level, outside any group, and ends the open group.
            _target.Add(new KryptonContextMenuSeparator());
            _openGroup = null;
            return this;
        }

        public AfContextMenuLevel AddHeading(string text)
        {
            _target.Add(new KryptonContextMenuHeading(text));
            _openGroup = null;
            return this;
        }

        public AfContextMenuLevel AddSubMenu(string text, Image? image = null, object? tag = null)
        {
            KryptonContextMenuItem item = new(text);
            if (image is not null)
            {
                item.Image = image;
            }
            if (tag is not null)
            {
                item.Tag = tag;
            }
            CurrentGroup().Items.Add(item);
            // The parent item is placed in the current group, and its own Items collection becomes
            // the target of the new level.
            return new AfContextMenuLevel(item.Items);
        }

        internal void Reset()
        {
            _openGroup = null;
        }

        /// <summary>
        /// Creates the group on first use and appends it to the target, so items stay in the order
        /// they were added, interleaved with separators and headings.
        /// </summary>
        private KryptonContextMenuItems CurrentGroup()
        {
            if (_openGroup is null)
            {
                _openGroup = new KryptonContextMenuItems();
                _target.Add(_openGroup);
            }
            return _openGroup;
        }
    }
}

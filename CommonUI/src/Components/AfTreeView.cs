using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Alvavan.Shared.Logging;
using CommonUI.Misc;
using CommonUI.Utility;
using Krypton.Toolkit;

namespace CommonUI.Components
{
    /// <summary>
    /// A Krypton-based TreeView with extended features
    /// </summary>
    public class AfTreeView : KryptonTreeView
    {
        /// <summary>
        /// The state of a node relative to it's checkbox
        /// </summary>
        public enum CheckedState
        {
            UnInitialised = -1,
            UnChecked = 0,
            Checked = 1,
            Mixed = 2
        }

        #region Native window message constants
        private const int TV_FIRST = 0x1100;

        /// <summary>
        /// The TVM_INSERTITEM messages, which the tree receives when a node is inserted. Together with
        /// TVM_DELETEITEM they let the watcher notice node changes as they happen.
        /// </summary>
        private const int TVM_INSERTITEMA = TV_FIRST + 0;
        private const int TVM_INSERTITEMW = TV_FIRST + 50;
        private const int TVM_DELETEITEM = TV_FIRST + 1;
        /// <summary>Returns the number of items the tree holds, at all levels.</summary>
        private const int TVM_GETCOUNT = TV_FIRST + 5;
        #endregion

        /// <summary>Private counter for events being ignored</summary>
        private int _ignoreClickAction = 0;
        /// <summary>The image list this control created, and so owns the bitmaps in, for the checkboxes</summary>
        private ImageList? _ownedStateImageList;
        /// <summary>The bitmaps backing it - an 'ImageList' stores handles and leaves their dispose to the
        /// caller, so they have to be tracked and disposed here as well</summary>
        private List<Bitmap>? _ownedStateImages;

        /// <summary>Whether checkboxes tri-state is enabled (manual control)</summary>
        private bool _checkBoxesTriState = false;
        /// <summary>Whether tri-state checkboxes are automatically calculated and applied</summary>
        private bool _checkBoxesTriStateAuto = false;
        /// <summary>The label overlaid on the tree when it holds no nodes and a watermark is set</summary>
        private Label? _emptyState;
        /// <summary>Watches the tree's native window for notifications produced by the tree itself</summary>
        private NodeChangeWatcher? _nodeWatcher;
        /// <summary>The tree instance the watcher is currently attached to, to detect handle recreation</summary>
        private TreeView? _watchedTree;
        /// <summary>Whether a deferred empty-state refresh is pending</summary>
        private bool _emptyStateRefreshPending;
        /// <summary>How many times the hosting "Krypton" window has been created</summary>
        private int _handleCreations;
        /// <summary>How many times the inner tree's own window has been created</summary>
        private int _innerHandleCreations;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The working tri-state checkbox property
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        public bool CheckBoxesTriState
        {
            get => _checkBoxesTriState;
            set
            {
                _checkBoxesTriState = value;
                if (value)
                {
                    // The tri-state modes draw their own state images, so the native checkboxes
                    // are turned off to stop both sets showing.
                    CheckBoxes = false;
                }
            }
        }

        /// <summary>
        /// Whether tri-state checkboxes are automatically calculated and applied
        /// </summary>
        [Category("Behavior")]
        [Description("Enables auto-calculation of tri-state checkboxes")]
        [DefaultValue(false)]
        public bool CheckBoxesTriStateAuto
        {
            get => _checkBoxesTriStateAuto;
            set
            {
                _checkBoxesTriStateAuto = value;
                if (value)
                {
                    // Auto mode turns off manual tri-state; the two are not meant to be on
                    // together.
                    CheckBoxesTriState = false;
                    CheckBoxes = false;
                }
            }
        }

        /// <summary>
        /// The text shown in the tree's background when it holds no nodes - an explanation of what the
        /// tree is for and what to do to fill it. Empty by default, which shows nothing.
        /// </summary>
        [Category("Appearance")]
        [Description("The watermark text to display when the tree is empty")]
        [DefaultValue("")]
        public string WaterMarkText
        {
            get => _waterMarkText;
            set
            {
                _waterMarkText = value;
                QueueEmptyStateRefresh();
            }
        }

        /// <summary>
        /// The context menu shown for a node on right-click or the context menu key
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ContextMenuStrip? ItemContextMenu { get; set; }

        /// <summary>
        /// Gets or sets the selected node, returning null if the current node is not of type AfTreeNode
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public AfTreeNode? SelectedAfNode
        {
            // Any other node type gives null, not an exception.
            get => SelectedNode as AfTreeNode;
            set => SelectedNode = value;
        }

        private string _waterMarkText = string.Empty;

        /// <summary>
        /// Initializes a new instance of the AfTreeView class
        /// </summary>
        public AfTreeView()
        {
            // Compensate for designer changes
            HideSelection = false;
            HotTracking = true;

            DoubleBuffered = true;

            CreateCheckboxImageList();
        }

        /// <summary>
        /// Installs the checkbox image list, disposing a previous list and bitmaps this control owns
        /// rather than leaking them.
        /// </summary>
        private void CreateCheckboxImageList()
        {
            ImageList previousStateImageList = StateImageList;

            (ImageList imageList, List<Bitmap> ownedImages) = TriStateCheckBoxImages.Create(96);

            StateImageList = imageList;

            // Only a list this control created is disposed; a list assigned from outside is left
            // to its owner.
            if (ReferenceEquals(previousStateImageList, _ownedStateImageList))
            {
                previousStateImageList?.Dispose();
                DisposeOwnedStateImages();
            }

            _ownedStateImageList = imageList;
            _ownedStateImages = ownedImages;
        }

        /// <summary>
        /// Disposes the bitmaps backing the owned image list; the list takes its own handles, so the bitmaps
        /// are released separately
        /// </summary>
        private void DisposeOwnedStateImages()
        {
            if (_ownedStateImages == null)
            {
                return;
            }

            foreach (Bitmap image in _ownedStateImages)
            {
                image.Dispose();
            }
            _ownedStateImages = null;
        }

        #region Host disposal

        /// <summary>Cleanup</summary>
        protected override void Dispose(bool disposing)
        {
            // The base dispose runs first; the watcher, the label and the image list are released
            // afterwards, so none of them is disposed while the base may still use it.
            base.Dispose(disposing);
            if (disposing)
            {
                DetachNodeChangeWatcher();
                // Dropping the watcher after detaching ensures no later handle event can reattach
                // the old instance.
                _nodeWatcher = null;

                _emptyState?.Dispose();
                _emptyState = null;

                _ownedStateImageList?.Dispose();
                _ownedStateImageList = null;
                DisposeOwnedStateImages();
            }
        }
        #endregion

        /// <summary>
        /// Initializes the tri-state checkbox property when the method is called
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            AttachNodeChangeWatcher();
            QueueEmptyStateRefresh();

            // The mode properties may have been set before the handle existed; they are applied
            // again here, and auto states are initialised once the nodes are present.
            if (CheckBoxesTriStateAuto)
            {
                CheckBoxesTriState = false;
                CheckBoxes = false;
                InitializeCheckboxStates();
            }
            else if (CheckBoxesTriState)
            {
                CheckBoxes = false;
            }
        }

        #region Host recovery

        /// <summary>
        /// Re-attaches the node watcher and refreshes the empty state whenever the host gets a handle.
        /// </summary>
        /// <remarks>
        /// The hosting control can be given a new handle after it was first displayed, without
        /// 'OnCreateControl' being raised again, so this is done on every handle creation. The handle
        /// count is recorded for the rendering diagnostic.
        /// </remarks>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _handleCreations++;
            AttachNodeChangeWatcher();
            // A flag carried over from the old handle could block every refresh, since a
            // BeginInvoke queued on a destroyed handle never runs. It is cleared so that a new
            // refresh can be queued.
            _emptyStateRefreshPending = false;
            QueueEmptyStateRefresh();
        }

        /// <summary>
        /// Makes a node visible, doing nothing while the inner tree has no handle.
        /// </summary>
        public void EnsureNodeVisible(TreeNode? node)
        {
            if (node == null || IsDisposed)
            {
                return;
            }

            TreeView? inner = TreeView;
            if (inner == null || !inner.IsHandleCreated)
            {
                return;
            }

            node.EnsureVisible();
        }

        /// <summary>
        /// A snapshot of whether the tree can actually repaint - the diagnostic for a tree that goes blank
        /// after a node has been deleted.
        /// </summary>
        /// <remarks>
        /// Reports the host and inner tree windows, the outstanding redraw suspensions, the paint and
        /// <c>WM_SETREDRAW</c> messages the tree has seen, the palette and the first few node rows.
        /// </remarks>
        public string DescribeRenderState()
        {
            StringBuilder report = new StringBuilder();

            report.AppendLine($"  host        : {DescribeControl(this)}");
            report.AppendLine($"  host redraw : {RedrawSuspensions.Describe(this)}");
            report.AppendLine($"  host styles : {WindowStyles.Describe(this)}, " +
                $"doubleBuffer={GetStyle(ControlStyles.OptimizedDoubleBuffer)}, " +
                $"allPaintInWmPaint={GetStyle(ControlStyles.AllPaintingInWmPaint)}, " +
                $"userPaint={GetStyle(ControlStyles.UserPaint)}");

            // Disposed controls are not asked for their inner tree.
            TreeView? inner = IsDisposed ? null : TreeView;
            report.AppendLine(inner == null
                ? "  inner tree  : none — the Krypton host has no inner tree"
                : $"  inner tree  : {DescribeControl(inner)}, backColor={inner.BackColor.Name}");

            report.AppendLine($"  nodes       : {(IsDisposed ? "n/a — disposed" : Nodes.Count.ToString())}" +
                (IsDisposed || Nodes.Count == 0 ? string.Empty : $" (first: {DescribeFirstNodes()})"));

            if (inner != null)
            {
                // A count above 1 means a window was recreated, and any state tied to the earlier
                // handle was lost.
                report.AppendLine($"  windows     : hostHandles={_handleCreations}, innerHandles={_innerHandleCreations}" +
                    (_handleCreations > 1 || _innerHandleCreations > 1 ? "  <- a handle has been recreated" : string.Empty));

                report.AppendLine($"  native      : items={NativeItemCount(inner)} at all levels " +
                    $"(model has {CountNodes(Nodes)} at all levels, {Nodes.Count} roots)");

                int? updateDepth = UpdateDepth;
                report.AppendLine($"  updateDepth : {updateDepth?.ToString() ?? "unknown"}" +
                    (updateDepth > 0 ? "  <- drawing is suspended this many levels deep" : string.Empty));

                report.AppendLine($"  messages    : {DescribeWindowMessages()}");

                report.AppendLine($"  painting    : foreColor={inner.ForeColor.Name}, drawMode={inner.DrawMode}, " +
                    $"itemHeight={inner.ItemHeight}, visibleCount={inner.VisibleCount}, " +
                    $"enabled={inner.Enabled}, topNode={inner.TopNode?.Text ?? "(none)"}");

                // 'Inherit' is carried by the control and resolved against the global palette mode only
                // when drawing - a diagnostic that printed only the control's own value would report the
                // tree as un-themed under the very mode it draws with.
                report.AppendLine($"  palette     : global={KryptonManager.CurrentGlobalPaletteMode}, " +
                    $"control={PaletteMode}");

                AppendNodeRows(report, inner);
            }

            report.AppendLine($"  watermark   : {(_waterMarkText.Length == 0 ? "(none set)" : $"\"{_waterMarkText}\"")}, " +
                $"refreshPending={_emptyStateRefreshPending}");
            report.Append(_emptyState == null
                ? "  empty state : not created"
                : $"  empty state : {DescribeControl(_emptyState)}, text=\"{_emptyState.Text}\"");

            return report.ToString();
        }

        /// <summary>
        /// Removes every node. Unlike calling <c>Nodes.Clear()</c> directly, this restores the tree's
        /// selection and its redraw state first - see <see cref="ClearGuarded"/> for why both are needed.
        /// </summary>
        public void ClearNodes()
        {
            ClearGuarded(Nodes, _ => true);
        }

        /// <summary>
        /// Removes every node below <paramref name="parent"/> - the same as
        /// <c>parent.Nodes.Clear()</c>, but as safe as <see cref="ClearNodes"/>.
        /// </summary>
        public void ClearChildNodes(TreeNode parent)
        {
            ArgumentNullException.ThrowIfNull(parent);

            ClearGuarded(parent.Nodes, node => IsDescendantOf(node, parent));
        }

        /// <summary>
        /// Clears <paramref name="nodes"/>, deselecting anything about to be removed first and then
        /// re-balancing any unmatched <c>BeginUpdate</c> call the deselection would have balanced.
        /// </summary>
        private void ClearGuarded(TreeNodeCollection nodes, Func<TreeNode, bool> isBeingRemoved)
        {
            // Read before anything else, so that only suspensions opened by the deselection and
            // the clear are counted.
            int? depthBefore = UpdateDepth;

            // Clearing the nodes from their collection raises no selection events, so the selection is
            // cleared first through 'SelectedNode' when it is among the nodes being removed.
            TreeView? inner = TreeView;
            if (inner != null && inner.IsHandleCreated)
            {
                TreeNode? selected = SelectedNode;
                // For ClearChildNodes the predicate checks ancestry, so a selected node outside
                // the cleared subtree, or the parent itself, stays selected.
                if (selected != null && isBeingRemoved(selected))
                {
                    // Deselecting before the clear lets the selection events run as a matched pair
                    // while the node still exists, so fewer suspensions are left open.
                    SelectedNode = null;
                }
            }

            nodes.Clear();

            // Any redraw suspension opened during the removal and left unmatched would leave the tree
            // blank, so it is closed here.
            int? depthAfter = UpdateDepth;
            // Only redraw suspensions added during the clear are closed; a depth that was already
            // open before the clear is left alone. If the private counter cannot be read, either
            // value is null and nothing is rebalanced. Example: a depth of 1 before and 3 after
            // means two EndUpdate calls.
            if (depthBefore is int barriers && depthAfter is int unmatched && unmatched > barriers)
            {
                for (int i = 0; i < unmatched - barriers; i++)
                {
                    EndUpdate();
                }

                SharedLogger.LogEvent($"{nameof(AfTreeView)}: clearing the nodes left {unmatched - barriers} unmatched " +
                    $"redraw suspension(s) (depth {barriers} to {unmatched}); resumed drawing. This is the " +
                    $"toolkit pairing BeginUpdate in OnTreeViewBeforeSelect with EndUpdate in " +
                    $"OnTreeViewAfterSelect, which the deleted selection never reaches.");
            }
        }

        /// <summary>
        /// Whether <paramref name="node"/> is below <paramref name="ancestor"/> in the tree
        /// </summary>
        private static bool IsDescendantOf(TreeNode node, TreeNode ancestor)
        {
            for (TreeNode? parent = node.Parent; parent != null; parent = parent.Parent)
            {
                if (ReferenceEquals(parent, ancestor))
                {
                    return true;
                }
            }

            return false;
        }

        #region Host diagnostics

        /// <summary>The private '_updateCount' field on <c>Control</c>, counting outstanding <c>BeginUpdate</c> calls</summary>
        private static readonly FieldInfo? _updateCountField = typeof(Control)
            .GetField("_updateCount", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Watches the tree's own window: counts paints, erases and <c>WM_SETREDRAW</c> messages, and
        /// reports node inserts and deletes.
        /// </summary>
        private sealed class NodeChangeWatcher : NativeWindow
        {
            private const int WM_PAINT = 0x0F;
            private const int WM_ERASEBKGND = 0x14;
            private const int WM_SETREDRAW = 0x0B;

            private readonly Action _onNodesChanged;

            /// <summary>Paints the tree has been asked to draw</summary>
            public int PaintCount { get; private set; }

            /// <summary>Background erases</summary>
            public int EraseCount { get; private set; }

            /// <summary>Drawing was suspended</summary>
            public int SuspendCount { get; private set; }

            /// <summary>Drawing was resumed</summary>
            public int ResumeCount { get; private set; }

            /// <summary>Whether the last <c>WM_SETREDRAW</c> enabled drawing; <c>null</c> before any</summary>
            public bool? LastSetRedraw { get; private set; }

            public NodeChangeWatcher(Action onNodesChanged)
            {
                _onNodesChanged = onNodesChanged;
            }

            public void Attach(IntPtr handle)
            {
                // A repeated attach for the same handle does nothing, because the host attaches
                // both on creation and through the inner tree's HandleCreated event.
                if (Handle == handle)
                {
                    return;
                }

                // A NativeWindow can hold only one handle, so any earlier one is released before
                // the new one is assigned.
                Detach();
                AssignHandle(handle);
            }

            public void Detach()
            {
                if (Handle != IntPtr.Zero)
                {
                    ReleaseHandle();
                }
            }

            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_PAINT:
                        PaintCount++;
                        break;
                    case WM_ERASEBKGND:
                        EraseCount++;
                        break;
                    case WM_SETREDRAW:
                        bool enabled = m.WParam != IntPtr.Zero;
                        if (enabled) ResumeCount++; else SuspendCount++;
                        LastSetRedraw = enabled;
                        break;
                }

                // Paint and redraw counts are taken before the tree handles the message;
                // node-change callbacks run after, once the insert or delete has happened and the
                // node count is current.
                base.WndProc(ref m);

                switch (m.Msg)
                {
                    case AfTreeView.TVM_INSERTITEMA:
                    case AfTreeView.TVM_INSERTITEMW:
                    case AfTreeView.TVM_DELETEITEM:
                        // This callback queues a deferred refresh that coalesces, so a burst of
                        // inserts during a bulk load leads to a single empty-state check.
                        _onNodesChanged();
                        break;
                }
            }
        }

        /// <summary>
        /// Drawing suspensions still outstanding on the tree's own <c>Control</c> - i.e. <c>BeginUpdate</c>
        /// calls that are not matched by an <c>EndUpdate</c>. <c>null</c> if the private field cannot be
        /// read.
        /// </summary>
        public int? UpdateDepth
        {
            get
            {
                // The field is read by reflection on a private member of Control. If it is missing
                // or cannot be read, the result is null rather than an exception, and callers
                // treat null as unknown.
                if (_updateCountField == null || IsDisposed)
                {
                    return null;
                }

                TreeView? inner = TreeView;
                if (inner == null)
                {
                    return null;
                }

                try
                {
                    object? value = _updateCountField.GetValue(inner);
                    return value == null ? null : Convert.ToInt32(value);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Whether the last <c>WM_SETREDRAW</c> the tree saw suspended drawing; <c>null</c> if none was
        /// seen or the tree is not watched.
        /// </summary>
        public bool? IsDrawingSuspended => _nodeWatcher?.LastSetRedraw is bool enabled ? !enabled : null;

        /// <summary>Appends one line per node, with the colours the custom painter will draw with</summary>
        private static void AppendNodeRows(StringBuilder report, TreeView inner)
        {
            if (!inner.IsHandleCreated || inner.Nodes.Count == 0)
            {
                return;
            }

            Color background = inner.BackColor;

            foreach (TreeNode node in inner.Nodes.Cast<TreeNode>().Take(3))
            {
                // An empty node colour falls back to the tree's colour, matching what is drawn.
                // ARGB values are compared so that a named colour and an equal literal colour
                // count as the same.
                Color foreground = node.ForeColor.IsEmpty ? inner.ForeColor : node.ForeColor;
                string identical = foreground.ToArgb() == background.ToArgb() ? "  <- SAME AS BACKGROUND" : string.Empty;

                report.AppendLine($"    \"{node.Text}\": bounds={node.Bounds}, isVisible={node.IsVisible}, " +
                    $"foreColor={foreground.Name}{identical}");
            }
        }

        /// <summary>Number of nodes the tree's native control holds, at every level</summary>
        private static int NativeItemCount(TreeView inner)
        {
            if (!inner.IsHandleCreated)
            {
                return -1;
            }

            // The count covers items at every level of the native control and can be compared with
            // CountNodes on the managed model. It returns -1 when there is no handle.
            return (int)SendMessage(inner.Handle, TVM_GETCOUNT, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>The paint and redraw message counts the watcher has seen, for the diagnostic</summary>
        private string DescribeWindowMessages()
        {
            if (_nodeWatcher == null)
            {
                return "messages not watched";
            }

            string lastSetRedraw = _nodeWatcher.LastSetRedraw is bool enabled
                ? (enabled ? "on" : "SUSPENDED")
                : "never sent";

            // Positive means more suspends than resumes. Example: 3 suspends and 1 resume gives 2,
            // shown as UNMATCHED.
            int unmatched = _nodeWatcher.SuspendCount - _nodeWatcher.ResumeCount;

            return $"paints={_nodeWatcher.PaintCount}, erases={_nodeWatcher.EraseCount}, " +
                $"suspends={_nodeWatcher.SuspendCount}, resumes={_nodeWatcher.ResumeCount}" +
                (unmatched != 0 ? $"  <- {unmatched} UNMATCHED" : string.Empty) +
                $" (last: {lastSetRedraw})";
        }

        /// <summary>Total number of nodes held at every level of the tree</summary>
        private static int CountNodes(TreeNodeCollection nodes)
        {
            int count = 0;
            foreach (TreeNode node in nodes)
            {
                count += 1 + CountNodes(node.Nodes);
            }
            return count;
        }

        /// <summary>The text of the first few root nodes, for the diagnostic</summary>
        private string DescribeFirstNodes()
        {
            IEnumerable<string> labels = Nodes.Cast<TreeNode>().Take(3).Select(n => n.Text);
            return string.Join(", ", labels) + (Nodes.Count > 3 ? $", … +{Nodes.Count - 3}" : string.Empty);
        }

        /// <summary>One control's visibility, handle status and geometry, for the diagnostic</summary>
        private static string DescribeControl(Control control)
        {
            return $"visible={control.Visible}, handle={control.IsHandleCreated}, bounds={control.Bounds}, " +
                $"clientSize={control.ClientSize}, dock={control.Dock}";
        }
        #endregion

        #endregion

        #region Empty state

        /// <summary>
        /// Shows or hides the watermark overlay.
        /// </summary>
        /// <remarks>
        /// Usually run deferred through <c>BeginInvoke</c>, so that the check runs once per batch of
        /// node changes.
        /// </remarks>
        public void UpdateEmptyState()
        {
            // Cleared first, so that a node change during this check can queue another refresh.
            _emptyStateRefreshPending = false;

            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            bool showWatermark = _waterMarkText.Length > 0 && Nodes.Count == 0;

            if (!showWatermark)
            {
                if (_emptyState != null)
                {
                    _emptyState.Visible = false;
                }
                return;
            }

            Label? emptyState = EnsureEmptyState();
            if (emptyState == null)
            {
                return;
            }

            emptyState.Text = _waterMarkText;
            // EnsureEmptyState returned a label only because TreeView was not null, so the
            // dereference holds.
            emptyState.BackColor = TreeView!.BackColor;
            emptyState.Font = TreeView.Font;
            emptyState.Visible = true;
            emptyState.BringToFront();
        }

        /// <summary>
        /// Creates the watermark label on first use - trees that never show a watermark never pay for a
        /// control they do not need.
        /// </summary>
        private Label? EnsureEmptyState()
        {
            if (_emptyState != null)
            {
                return _emptyState;
            }

            TreeView? inner = TreeView;
            if (inner == null)
            {
                return null;
            }

            Label label = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = SystemColors.ControlDark,
                UseMnemonic = false,
                Visible = false
            };

            // The label is a child of the inner tree, not of the host, so it covers the tree's
            // client area and follows its colours.
            inner.Controls.Add(label);
            _emptyState = label;
            return label;
        }
        #endregion

        #region Node-change watching

        /// <summary>
        /// Watches the tree's native window for node inserts and deletes.
        /// </summary>
        /// <remarks>
        /// Hooking the inner tree's window lets the empty state be refreshed whenever nodes are inserted
        /// or deleted, and follows the inner tree across handle recreation.
        /// </remarks>
        private void AttachNodeChangeWatcher()
        {
            TreeView? inner = TreeView;

            if (inner == null)
            {
                return;
            }

            // Already watching this tree instance
            if (ReferenceEquals(inner, _watchedTree))
            {
                return;
            }

            DetachNodeChangeWatcher();
            _watchedTree = inner;

            // The watcher is created once and reused across inner trees; only the handle it is
            // attached to changes.
            _nodeWatcher ??= new NodeChangeWatcher(QueueEmptyStateRefresh);

            inner.HandleCreated += InnerTreeHandleCreated;
            inner.HandleDestroyed += InnerTreeHandleDestroyed;

            // 'HandleCreated' on the tree may already have fired, so its own subscription would never hear
            // about it - attach here as well, letting the watcher ignore a second call for the same handle.
            if (inner.IsHandleCreated)
            {
                _nodeWatcher.Attach(inner.Handle);
            }
        }

        private void DetachNodeChangeWatcher()
        {
            if (_watchedTree != null)
            {
                _watchedTree.HandleCreated -= InnerTreeHandleCreated;
                _watchedTree.HandleDestroyed -= InnerTreeHandleDestroyed;
                _watchedTree = null;
            }

            _nodeWatcher?.Detach();
        }

        private void InnerTreeHandleCreated(object? sender, EventArgs e)
        {
            if (sender is Control tree)
            {
                _innerHandleCreations++;
                _nodeWatcher?.Attach(tree.Handle);
            }
        }

        private void InnerTreeHandleDestroyed(object? sender, EventArgs e)
        {
            _nodeWatcher?.Detach();
        }

        /// <summary>
        /// Defers an empty-state check to the next message-loop iteration, coalescing the many native
        /// notifications an insert or clear produces into one check.
        /// </summary>
        private void QueueEmptyStateRefresh()
        {
            // At most one refresh is queued at a time. BeginInvoke needs a handle, so nothing is
            // queued before one exists; OnHandleCreated queues it instead.
            if (_emptyStateRefreshPending || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            _emptyStateRefreshPending = true;

            try
            {
                BeginInvoke(new Action(UpdateEmptyState));
            }
            catch (ObjectDisposedException)
            {
                // The handle can be destroyed between the check and BeginInvoke; the flag is reset
                // so a later call can queue again.
                _emptyStateRefreshPending = false;
            }
        }
        #endregion

        /// <summary>
        /// Handles checkbox behavior after toggling to keep the node state in sync
        /// </summary>
        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            base.OnAfterCheck(e);

            // The counter stops re-entry: setting Checked on children and parents below raises
            // OnAfterCheck again, and those nested calls must not propagate again.
            if (_ignoreClickAction > 0 || e.Node == null)
            {
                return;
            }

            _ignoreClickAction++;

            try
            {
                // StateImageIndex follows the CheckedState values 0 and 1, so the enum values must
                // match the order of images in the state image list.
                e.Node.StateImageIndex = e.Node.Checked ? ((int)CheckedState.Checked) : ((int)CheckedState.UnChecked);

                if (CheckBoxesTriStateAuto)
                {
                    PropagateStateToChildren(e.Node.Nodes, e.Node.StateImageIndex, e.Node.Checked, false);
                    PropagateStateToParents(e.Node.Parent);
                }
            }
            finally
            {
                _ignoreClickAction--;
            }
        }

        /// <summary>
        /// Recursively applies state to all child nodes
        /// </summary>
        private void PropagateStateToChildren(TreeNodeCollection nodes, int stateIndex, bool isChecked, bool uninitializedOnly = false)
        {
            foreach (TreeNode node in nodes)
            {
                // When uninitializedOnly is set, an initialised node and its whole subtree are
                // skipped, so states set by hand below it are kept.
                if (!uninitializedOnly || node.StateImageIndex == (int)CheckedState.UnInitialised)
                {
                    node.StateImageIndex = stateIndex;
                    node.Checked = isChecked;

                    if (node.Nodes.Count > 0)
                    {
                        PropagateStateToChildren(node.Nodes, stateIndex, isChecked, uninitializedOnly);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively calculates and applies state to parent nodes based on children states
        /// </summary>
        private void PropagateStateToParents(TreeNode? node)
        {
            if (node == null)
            {
                return;
            }

            int previousState = node.StateImageIndex;
            RecalculateNodeState(node);

            // Only propagate up if this node's state changed
            if (previousState != node.StateImageIndex)
            {
                PropagateStateToParents(node.Parent);
            }
        }

        /// <summary>
        /// Recalculates the state image index for a node based on its children
        /// </summary>
        private void RecalculateNodeState(TreeNode node)
        {
            (int unchecked_count, int checked_count, int mixed_count) = CountChildStates(node);

            // Update checked property
            if (mixed_count == 0)
            {
                // With a mixed child, Checked is left as it was; only the image shows Mixed.
                node.Checked = (unchecked_count == 0);  // True if no child is unchecked
            }

            // Update state image index
            if (mixed_count > 0)
            {
                node.StateImageIndex = ((int)CheckedState.Mixed);
            }
            else if (checked_count > 0 && unchecked_count == 0)
            {
                // A parent whose children are all checked but is itself unchecked is shown as
                // Mixed. Example: 3 checked children and Checked false gives Mixed.
                node.StateImageIndex = node.Checked ? ((int)CheckedState.Checked) : ((int)CheckedState.Mixed);
            }
            else if (checked_count > 0)
            {
                node.StateImageIndex = ((int)CheckedState.Mixed);
            }
            else
            {
                // Reached with no children at all (all counts zero, so Checked was just set to
                // true), or with only unchecked children. A childless parent therefore becomes
                // Mixed.
                node.StateImageIndex = node.Checked ? ((int)CheckedState.Mixed) : ((int)CheckedState.UnChecked);
            }
        }

        /// <summary>
        /// Counts child nodes by their state
        /// </summary>
        private static (int unchecked_, int checked_, int mixed) CountChildStates(TreeNode node)
        {
            int unchecked_count = 0, checked_count = 0, mixed_count = 0;

            foreach (TreeNode child in node.Nodes)
            {
                switch (child.StateImageIndex)
                {
                    case (int)CheckedState.Checked:
                        checked_count++;
                        break;
                    case (int)CheckedState.Mixed:
                        mixed_count++;
                        break;
                    // UnInitialised (-1) and any other index count as unchecked.
                    default:
                        unchecked_count++;
                        break;
                }

                // Short-circuit: if we found mixed, we can stop
                if (mixed_count > 0)
                {
                    break;
                }
            }

            return (unchecked_count, checked_count, mixed_count);
        }

        /// <summary>
        /// Utility function to make sure states are redone if you've done a load of changes.
        /// Should only be called once, not on every after check click if auto sync is on.
        /// Does nothing unless auto tri-state is enabled.
        /// </summary>
        public void InitializeCheckboxStates()
        {
            if (!CheckBoxesTriStateAuto)
            {
                return;
            }

            _ignoreClickAction++;
            try
            {
                // Only nodes still UnInitialised (-1) are set to unchecked. Parents are not
                // recalculated from their children here.
                PropagateStateToChildren(Nodes, (int)CheckedState.UnChecked, false, true);
            }
            finally
            {
                _ignoreClickAction--;
            }
        }

        /// <summary>
        /// Selects rows in accordance to type - All, Clear or Invert
        /// </summary>
        public void SelectRows(SelectMode mode)
        {
            // With no checkbox mode on, the shortcuts do nothing.
            if (!CheckBoxesTriState && !CheckBoxesTriStateAuto && !CheckBoxes)
            {
                return;
            }

            _ignoreClickAction++;

            try
            {
                foreach (TreeNode node in Nodes)
                {
                    ApplySelectionMode(node, mode);
                }
            }
            finally
            {
                _ignoreClickAction--;
            }
        }

        /// <summary>
        /// Recursively applies selection mode to a node and its children
        /// </summary>
        private void ApplySelectionMode(TreeNode node, SelectMode mode)
        {
            // Recurse into children first
            foreach (TreeNode child in node.Nodes)
            {
                ApplySelectionMode(child, mode);
            }

            // Apply mode for tri-state checkboxes
            if (CheckBoxesTriState || CheckBoxesTriStateAuto)
            {
                ApplyTriStateSelection(node, mode);
            }
            else if (CheckBoxes)
            {
                node.Checked = mode switch
                {
                    SelectMode.All => true,
                    SelectMode.Clear => false,
                    _ => !node.Checked
                };
            }
        }

        /// <summary>
        /// Applies selection state based on mode
        /// </summary>
        private void ApplyTriStateSelection(TreeNode node, SelectMode mode)
        {
            switch (mode)
            {
                case SelectMode.All:
                    node.Checked = true;
                    node.StateImageIndex = ((int)CheckedState.Checked);
                    break;
                case SelectMode.Clear:
                    node.Checked = false;
                    node.StateImageIndex = ((int)CheckedState.UnChecked);
                    break;
                case SelectMode.Invert:
                    // Only leaves are flipped; parents are derived. Inverting a parent with all
                    // children checked therefore gives an unchecked parent with unchecked
                    // children.
                    if (node.Nodes.Count == 0)
                    {
                        node.Checked = !node.Checked;
                        node.StateImageIndex = node.Checked ? ((int)CheckedState.Checked) : ((int)CheckedState.UnChecked);
                    }
                    else
                    {
                        // For nodes with children, state gets recalculated after children are processed
                        RecalculateNodeState(node);
                    }
                    break;
            }
        }

        /// <summary>
        /// Locates a node by its full path and selects it
        /// </summary>
        /// <returns>True if node found and selected, false otherwise</returns>
        public bool SelectNodeForPath(string fullPath)
        {
            TreeNode? node = FindNodeForPath(fullPath);
            if (node != null)
            {
                SelectedNode = node;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the tree for a node with the matching full path
        /// </summary>
        public TreeNode? FindNodeForPath(string fullPath)
        {
            // The comparison is ordinal and case-sensitive, and FullPath depends on the
            // PathSeparator in use. The first match in depth-first order wins.
            return FindNodeRecursive(Nodes, n => n.FullPath.Equals(fullPath, StringComparison.Ordinal));
        }

        /// <summary>
        /// Searches and selects a node using the UserObject property
        /// </summary>
        /// <returns>True if node found and selected, false otherwise</returns>
        public bool SetSelectedUserObject(object userObject)
        {
            if (userObject == null)
            {
                return false;
            }

            // Only AfTreeNode instances can match. Equals is used, so value-equal user objects
            // match as well as the same instance.
            TreeNode? node = FindNodeRecursive(Nodes, n => n is AfTreeNode aa && Equals(aa.UserObject, userObject));
            if (node != null)
            {
                SelectedNode = node;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recursively searches tree nodes using a predicate
        /// </summary>
        private static TreeNode? FindNodeRecursive(TreeNodeCollection nodes, Func<TreeNode, bool> predicate)
        {
            // Depth-first, parent before its children, so a shallower match in an earlier branch
            // comes first.
            foreach (TreeNode node in nodes)
            {
                if (predicate(node))
                {
                    return node;
                }

                TreeNode? result = FindNodeRecursive(node.Nodes, predicate);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Handles keyboard input - space toggles the selected node's checkbox
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.KeyCode == Keys.Space && SelectedNode != null && (CheckBoxesTriState || CheckBoxesTriStateAuto))
            {
                // In tri-state modes CheckBoxes is false, so the standard AfterCheck event is not
                // raised for this change and the handler is called directly.
                SelectedNode.Checked = !SelectedNode.Checked;
                OnAfterCheck(new TreeViewEventArgs(SelectedNode, TreeViewAction.ByKeyboard));
            }
        }

        /// <summary>
        /// Handles click on node checkbox to manage tri-state behaviour
        /// </summary>
        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            base.OnNodeMouseClick(e);

            // Can return null node if whitespace to the right of node is clicked
            if (e.Node != null)
            {
                if (CheckBoxesTriStateAuto || CheckBoxesTriState)
                {
                    // Make sure it's a check box hit
                    TreeViewHitTestInfo? hitTest = HitTest(e.X, e.Y);
                    // Only a hit on the state image toggles the node; a click on the label only
                    // selects it.
                    if (hitTest != null && hitTest.Location == TreeViewHitTestLocations.StateImage)
                    {
                        e.Node.Checked = !e.Node.Checked;
                        OnAfterCheck(new TreeViewEventArgs(e.Node, TreeViewAction.ByMouse));
                    }
                }
            }
        }

        /// <summary>
        /// Displays context menu on right-click and marks as item
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // This changes the node the context menu will be based on
                SelectedNode = GetNodeAt(e.Location);

                ShowContextMenuAt(e.Location);
            }

            base.OnMouseClick(e);
        }

        /// <summary>
        /// Processes dialog key for the context menu key and selection shortcuts
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Control | Keys.A:
                    return Execute(() => SelectRows(SelectMode.All));
                case Keys.Control | Keys.I:
                    return Execute(() => SelectRows(SelectMode.Invert));
                // OemPipe is the backslash key on common layouts, giving Ctrl+\ for clear.
                case Keys.Control | Keys.OemPipe:
                    return Execute(() => SelectRows(SelectMode.Clear));
                case Keys.Apps:
                    // With nothing selected the key goes on to the base handling.
                    if (SelectedNode == null)
                    {
                        break;
                    }

                    // The node is captured here, so the lambda uses the node selected when the key
                    // was pressed.
                    TreeNode node = SelectedNode;

                    // The menu opens just below the node's row, in this control's coordinates.
                    return Execute(() => ShowContextMenuAt(new Point(node.Bounds.X, node.Bounds.Bottom)));
                default:
                    break;
            }

            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Executes the provided action and returns true
        /// </summary>
        private bool Execute(Action action)
        {
            action();
            return true;
        }

        /// <summary>
        /// Shows context menu at the specified location
        /// </summary>
        private void ShowContextMenuAt(Point location)
        {
            if (ItemContextMenu == null)
            {
                return;
            }

            // Show a second time if the first call did not leave the menu open
            ItemContextMenu.Show(this, location);

            if (!ItemContextMenu.Visible)
            {
                ItemContextMenu.Show(this, location);
            }
        }

        /// <summary>
        /// Expands all root nodes
        /// </summary>
        public void ExpandRootNodes()
        {
            foreach (TreeNode rootNode in Nodes)
            {
                rootNode.Expand();
            }
        }

        /// <summary>
        /// Obsolete: Use ExpandRootNodes() instead
        /// </summary>
        [Obsolete("Use ExpandRootNodes() instead")]
        public void ExpandRootNode()
        {
            ExpandRootNodes();
        }

        /// <summary>
        /// Selects the first root node
        /// </summary>
        public void SelectFirstRootNode()
        {
            if (Nodes.Count > 0)
            {
                SelectedNode = Nodes[0];
            }
        }

        /// <summary>
        /// Obsolete: Use SelectFirstRootNode() instead
        /// </summary>
        [Obsolete("Use SelectFirstRootNode() instead")]
        public void SelectRootNode()
        {
            SelectFirstRootNode();
        }

        /// <summary>
        /// Obsolete: Use CheckBoxesTriState property instead
        /// </summary>
        [Obsolete("Use CheckBoxesTriState property instead")]
        public bool GetCheckBoxesTriState()
        {
            return CheckBoxesTriState;
        }

        /// <summary>
        /// Obsolete: Use CheckBoxesTriState property instead
        /// </summary>
        [Obsolete("Use CheckBoxesTriState property instead")]
        public void SetCheckBoxesTriState(bool value)
        {
            CheckBoxesTriState = value;
        }

        /// <summary>
        /// Obsolete: Use InitializeCheckboxStates() instead
        /// </summary>
        [Obsolete("Use InitializeCheckboxStates() instead")]
        public void SortOutCheckboxes()
        {
            InitializeCheckboxStates();
        }

        /// <summary>
        /// Obsolete: Use SelectedAfNode instead
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Obsolete("Use SelectedAfNode instead")]
        public AfTreeNode? SelectedAaNode
        {
            get => SelectedAfNode;
            set => SelectedAfNode = value;
        }
    }
}

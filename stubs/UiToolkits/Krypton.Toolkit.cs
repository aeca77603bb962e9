// Stand-in for the Krypton.Toolkit library (themed Windows Forms controls), which no package
// registry serves. Each type derives from the plain Windows Forms control and has only the members
// that CommonUI calls; there is no palette, so the controls draw as the plain ones do.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Krypton.Toolkit
{
    public enum PaletteMode { Global }
    public enum ButtonStyle { Standalone, Command, FormClose }
    public enum PaletteImageEffect { Inherit, Light }
    public enum PaletteDrawBorders { Inherit, None }
    // Same order as MessageBoxButtons, so a value converts by number.
    public enum KryptonMessageBoxButtons { OK, OKCancel, AbortRetryIgnore, YesNoCancel, YesNo, RetryCancel }
    public enum KryptonMessageBoxIcon { None, Asterisk }

    public class KryptonManager : Component
    {
        /// <summary>
        /// Always Global here, where Krypton reports the palette mode that was set on the manager.
        /// </summary>
        public static PaletteMode CurrentGlobalPaletteMode => PaletteMode.Global;
    }

    public static class KryptonMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, KryptonMessageBoxButtons buttons, KryptonMessageBoxIcon icon)
            => MessageBox.Show(owner, text, caption, (MessageBoxButtons)(int)buttons,
                icon == KryptonMessageBoxIcon.Asterisk ? MessageBoxIcon.Asterisk : MessageBoxIcon.None);
    }

    /// <summary>The text, heading and image of a control, kept on the control itself.</summary>
    public class ContentValues
    {
        private readonly Control _owner;

        public ContentValues(Control owner) => _owner = owner;

        public string Text { get => _owner.Text; set => _owner.Text = value; }
        /// <summary>
        /// Heading and Text both map to the control's Text here, so setting one changes the other,
        /// where Krypton keeps them as separate values.
        /// </summary>
        public string Heading { get => _owner.Text; set => _owner.Text = value; }

        public Image? Image
        {
            // Only a button keeps an image here: on other controls the setter does nothing and the
            // getter gives null, where Krypton's labels, check boxes and group boxes draw their
            // image.
            get => (_owner as ButtonBase)?.Image;
            set
            {
                if (_owner is ButtonBase button)
                {
                    button.Image = value;
                    button.TextImageRelation = TextImageRelation.ImageBeforeText;
                }
            }
        }
    }

    public class ToolTipValues
    {
        public bool EnableToolTips { get; set; }
        public string Heading { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public class PaletteImage { public PaletteImageEffect Effect { get; set; } }
    public class PaletteContent { public PaletteImage Image { get; } = new(); }
    public class PaletteBorder { public PaletteDrawBorders DrawBorders { get; set; } }
    public class PaletteTriple
    {
        public PaletteContent Content { get; } = new();
        public PaletteBorder Border { get; } = new();
    }

    public class KryptonForm : Form
    {
        /// <summary>
        /// Clearing CloseBox here clears ControlBox, which also removes the minimize and maximize
        /// buttons and the window menu, where Krypton's CloseBox affects only the close button.
        /// </summary>
        public bool CloseBox { get => ControlBox; set => ControlBox = value; }
    }

    public class KryptonButton : Button
    {
        private readonly ToolTip _toolTip = new();

        public KryptonButton() => Values = new ContentValues(this);

        public ContentValues Values { get; }
        public ButtonStyle ButtonStyle { get; set; }
        public PaletteTriple StateCommon { get; } = new();
        public PaletteTriple StateDisabled { get; } = new();
        public ToolTipValues ToolTipValues { get; } = new();

        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
            if (ToolTipValues.EnableToolTips)
            {
                _toolTip.ToolTipTitle = ToolTipValues.Heading;
                _toolTip.Show(ToolTipValues.Description, this, 0, Height);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _toolTip.Hide(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _toolTip.Dispose();
            base.Dispose(disposing);
        }
    }

    public class KryptonCheckButton : CheckBox
    {
        public KryptonCheckButton()
        {
            Appearance = Appearance.Button;
            TextAlign = ContentAlignment.MiddleCenter;
            Values = new ContentValues(this);
        }

        public ContentValues Values { get; }
        public PaletteTriple StateDisabled { get; } = new();
        public AutoSizeMode AutoSizeMode { get => GetAutoSizeMode(); set => SetAutoSizeMode(value); }
    }

    public class KryptonCheckBox : CheckBox
    {
        public KryptonCheckBox()
        {
            AutoSize = true;
            Values = new ContentValues(this);
        }

        public ContentValues Values { get; }
    }

    public class KryptonRadioButton : RadioButton
    {
        public KryptonRadioButton()
        {
            AutoSize = true;
            Values = new ContentValues(this);
        }

        public ContentValues Values { get; }
    }

    public class KryptonLabel : Label
    {
        public KryptonLabel()
        {
            AutoSize = true;
            Values = new ContentValues(this);
        }

        public ContentValues Values { get; }
    }

    /// <summary>A label that wraps its text within its MaximumSize width.</summary>
    public class KryptonWrapLabel : Label
    {
        public KryptonWrapLabel() => AutoSize = true;

        // There is no palette font to fetch; laying out again applies the current font.
        public void UpdateFont() => PerformLayout();
    }

    public class CueHint
    {
        private readonly KryptonTextBox _owner;
        private string _text = "";

        internal CueHint(KryptonTextBox owner) => _owner = owner;

        public string CueHintText
        {
            get => _text;
            set
            {
                _text = value ?? "";
                _owner.UpdateCueHint();
            }
        }
    }

    public class ButtonImageStates
    {
        public Image? ImageNormal { get; set; }
        public Image? ImageTracking { get; set; }
    }

    /// <summary>A small button shown inside a text box, at its right edge.</summary>
    public class ButtonSpecAny : Component
    {
        private bool _visible = true;
        private Button? _view;

        public event EventHandler? Click;

        public ButtonImageStates ImageStates { get; } = new();

        public bool Visible
        {
            get => _visible;
            set
            {
                _visible = value;
                if (_view != null) _view.Visible = value;
            }
        }

        internal Button CreateView()
        {
            _view = new Button
            {
                Dock = DockStyle.Right,
                Width = (ImageStates.ImageNormal?.Width ?? 11) + 8,
                FlatStyle = FlatStyle.Flat,
                Image = ImageStates.ImageNormal,
                Cursor = Cursors.Default,
                TabStop = false,
                Visible = _visible,
            };
            _view.MouseEnter += (_, _) => _view.Image = ImageStates.ImageTracking ?? ImageStates.ImageNormal;
            _view.MouseLeave += (_, _) => _view.Image = ImageStates.ImageNormal;
            _view.Click += (_, _) => Click?.Invoke(this, EventArgs.Empty);
            return _view;
        }
    }

    public class ButtonSpecAnyCollection : Collection<ButtonSpecAny>
    {
        private readonly Control _owner;

        internal ButtonSpecAnyCollection(Control owner) => _owner = owner;

        /// <summary>
        /// Only insertion is handled here, so a removed or replaced spec leaves its button inside
        /// the text box, where Krypton takes a removed spec's button away.
        /// </summary>
        protected override void InsertItem(int index, ButtonSpecAny item)
        {
            base.InsertItem(index, item);
            _owner.Controls.Add(item.CreateView());
        }
    }

    /// <summary>A text box that shows a grey cue hint while it is empty, and button specs inside it.</summary>
    public class KryptonTextBox : TextBox
    {
        private readonly Label _cueLabel = new() { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam, Visible = false };

        public KryptonTextBox()
        {
            CueHint = new CueHint(this);
            ButtonSpecs = new ButtonSpecAnyCollection(this);
            _cueLabel.Click += (_, _) => Focus();
            Controls.Add(_cueLabel);
        }

        public CueHint CueHint { get; }
        public ButtonSpecAnyCollection ButtonSpecs { get; }

        internal void UpdateCueHint()
        {
            // The base constructor sets the colours before this constructor has run.
            if (CueHint is null) return;
            _cueLabel.Text = CueHint.CueHintText;
            _cueLabel.BackColor = BackColor;
            _cueLabel.Visible = TextLength == 0 && CueHint.CueHintText.Length > 0;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            UpdateCueHint();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            UpdateCueHint();
        }
    }

    public class KryptonComboBox : ComboBox { }

    public class KryptonListBox : ListBox
    {
        public ListBox ListBox => this;
    }

    public class KryptonRichTextBox : RichTextBox
    {
        public RichTextBox RichTextBox => this;
    }

    public class KryptonDateTimePicker : DateTimePicker { }
    public class KryptonPanel : Panel { }
    public class KryptonSplitContainer : SplitContainer { }
    public class KryptonDataGridView : DataGridView { }

    /// <summary>A group box whose content goes into an inner panel below the caption.</summary>
    public class KryptonGroupBox : GroupBox
    {
        public KryptonGroupBox()
        {
            Values = new ContentValues(this);
            Panel = new Panel { Dock = DockStyle.Fill };
            Controls.Add(Panel);
        }

        public ContentValues Values { get; }
        public Panel Panel { get; }
        public double CaptionOverlap { get; set; }
    }

    public class KryptonTreeView : TreeView
    {
        public TreeView TreeView => this;
        public PaletteMode PaletteMode { get; set; }
    }

    public class KryptonTreeNode : TreeNode
    {
        public KryptonTreeNode(string text) : base(text) { }
    }

    // The context menu is a tree of items that the program builds; the host shows it.
    public abstract class KryptonContextMenuItemBase : Component { }

    public class KryptonContextMenuCollection : Collection<KryptonContextMenuItemBase> { }

    public class KryptonContextMenu : Component
    {
        public KryptonContextMenuCollection Items { get; } = new();
    }

    /// <summary>A group of items shown together between separators.</summary>
    public class KryptonContextMenuItems : KryptonContextMenuItemBase
    {
        public Collection<KryptonContextMenuItemBase> Items { get; } = new();
    }

    public class KryptonContextMenuItem : KryptonContextMenuItemBase
    {
        public KryptonContextMenuItem(string text) => Text = text;

        /// <summary>
        /// Nothing in this stub raises Click, since nothing here shows the menu, where Krypton
        /// raises it when the item is chosen.
        /// </summary>
        public event EventHandler? Click;

        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public Image? Image { get; set; }
        public object? Tag { get; set; }
        public KryptonContextMenuCollection Items { get; } = new();
    }

    public class KryptonContextMenuSeparator : KryptonContextMenuItemBase { }

    public class KryptonContextMenuHeading : KryptonContextMenuItemBase
    {
        public KryptonContextMenuHeading(string text) => Text = text;

        public string Text { get; set; }
    }
}

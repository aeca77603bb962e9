/*
 * Builds modal message boxes and a save-changes prompt from Krypton forms laid out with
 * TableLayoutPanels. The public Show methods pass a title, text, button set and one of the
 * settable static bitmaps to Show, which builds a MsgForm and shows it over the active or most
 * recent AfForm. ShowSaveChangesDialog does the same with SaveChangesForm and maps the
 * DialogResult to SavePromptResult. Both forms set controls up in the constructor at logical sizes
 * and leave DPI scaling to their Load handler, which then sizes the client area to the table's
 * preferred size.
 */
namespace Common.UtilityDialogs
{
	using CommonUI.Components;
	using Krypton.Toolkit;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;

	/// <summary>
	/// All dialogs are resized for DPI with LogicalToDeviceUnits
	/// </summary>
	public static class MsgDialog
	{
		/// <summary>
		/// All sizes here are logical pixels at 96 DPI; DeviceUnits scales them inside Load
		/// handlers, so 500 becomes 750 at 144 DPI.
		/// </summary>
		private const int MAX_TEXT_WIDTH = 500;
		private const int MIN_TEXT_WIDTH = 220;
		private const int MAX_LIST_ROWS = 10;
		/// <summary>
		/// Used unscaled as the list's first height guess in the constructor, and scaled as the
		/// smallest row height in Load.
		/// </summary>
		private const int ESTIMATED_ROW_HEIGHT = 20;
		/// <summary>
		/// Added once, on top of the rows, in both list-height sums.
		/// </summary>
		private const int LIST_CHROME = 8;
		/// <summary>
		/// Added to the widest measured item text to give the list's content width.
		/// </summary>
		private const int ITEM_PADDING_ALLOWANCE = 24;
		// The list never shrinks below this many rows, even for one or two entries.
		private const int MIN_LIST_ROWS = 4;
		private const int BUTTON_GAP = 5; // 5 px gap between spread buttons.

		/// <summary>
		/// Static auto-properties start as null; MsgForm adds no picture for a null image.
		/// </summary>
		public static Bitmap ImageQuestion { get; set; }
		public static Bitmap ImageError { get; set; }
		public static Bitmap ImageInfo { get; set; }
		public static Bitmap ImageWarning { get; set; }

		#region Dialog API

		/// <summary>
		/// Info, warning and error show only an OK button, so their result is dropped.
		/// </summary>
		public static void ShowInfo(string msg) => Show("Information", msg, KryptonMessageBoxButtons.OK, ImageInfo);
		public static void ShowInfo(string title, string msg) => Show(title, msg, KryptonMessageBoxButtons.OK, ImageInfo);

		public static void ShowWarning(string msg) => Show("Warning", msg, KryptonMessageBoxButtons.OK, ImageWarning);
		public static void ShowWarning(string title, string msg) => Show(title, msg, KryptonMessageBoxButtons.OK, ImageWarning);

		public static void ShowError(string msg) => Show("Error", msg, KryptonMessageBoxButtons.OK, ImageError);
		public static void ShowError(string title, string msg) => Show(title, msg, KryptonMessageBoxButtons.OK, ImageError);

		/// <summary>
		/// The No button is the cancel button here, so Escape returns No.
		/// </summary>
		public static DialogResult ShowQuestion(string msg) => Show("Question", msg, KryptonMessageBoxButtons.YesNo, ImageQuestion);
		public static DialogResult ShowOkCancel(string msg) => Show("Information", msg, KryptonMessageBoxButtons.OKCancel, ImageInfo);
		public static DialogResult ShowQuestionYesNoCancel(string msg) => Show("Question", msg, KryptonMessageBoxButtons.YesNoCancel, ImageQuestion);

		#endregion

		#region Shared bits

		/// <summary>
		/// Logical pixels in the control's DPI, as Control.LogicalToDeviceUnits gives them; Mono's
		/// Windows Forms lacks that method, so the DPI is read from the control's graphics.
		/// </summary>
		private static int DeviceUnits(Control control, int logical)
		{
			using Graphics graphics = control.CreateGraphics();
			// Rounds logical times DPI over 96, e.g. 20 at 120 DPI gives 25; every call in this
			// class runs from a Load handler, once the form is loading.
			return (int)Math.Round(logical * graphics.DpiX / 96f);
		}

		/// <summary>
		/// Swaps the unscaled limits set in the constructors for scaled ones; a height of 0 leaves
		/// height free, so text wraps at the maximum width and grows downward.
		/// </summary>
		private static void ApplyTextWidth(Control label)
		{
			label.MaximumSize = new Size(DeviceUnits(label, MAX_TEXT_WIDTH), 0);
			label.MinimumSize = new Size(DeviceUnits(label, MIN_TEXT_WIDTH), 0);
		}

		/// <summary>
		/// AutoSize is off so the size taken from the button-size value holds until
		/// ApplyButtonSizes scales it in Load; the 6-px left margin spaces buttons in the flow
		/// panel.
		/// </summary>
		private static AfButton NewDialogButton(string text, DialogResult result, AfButtonSize size)
		{
			AfButton button = new AfButton
			{
				AutoSize = false,
				ButtonSize = size,
				Size = size.ToSize()
			};

			button.Text = text;
			button.DialogResult = result;
			button.Margin = new Padding(6, 0, 0, 0);
			return button;
		}

		/// <summary>
		/// Replaces NewDialogButton's margin: neighbours end up 10 px apart (5 on each side), while
		/// the outer edges of the first and last buttons get none. The left-and-right anchor
		/// stretches each button across its table column.
		/// </summary>
		private static AfButton SpreadButton(string text, DialogResult result, bool first = false, bool last = false)
		{
			AfButton button = NewDialogButton(text, result, AfButtonSize.BUTTON_100X25);
			button.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			button.Margin = new Padding(first ? 0 : BUTTON_GAP, 0, last ? 0 : BUTTON_GAP, 0);
			return button;
		}

		/// <summary>
		/// Applies each <see cref="AfButton"/> child's <see cref="AfButton.ButtonSize"/>
		/// as its fixed size and minimum size, DPI-scaled. An empty size
		/// means the button keeps its own size.
		/// </summary>
		private static void ApplyButtonSizes(Control parent)
		{
			// Only direct children are sized, so callers pass the panel that holds the buttons.
			// MinimumSize is set too, so a stretched button can grow but not shrink below it.
			foreach (AfButton button in parent.Controls.OfType<AfButton>())
			{
				Size buttonSize = button.ButtonSize.ToSize();
				if (!buttonSize.IsEmpty)
				{
					Size sized = new Size(DeviceUnits(button, buttonSize.Width), DeviceUnits(button, buttonSize.Height));
					button.MinimumSize = sized;
					button.Size = sized;
				}
			}
		}

		/// <summary>
		/// Width of the longest item plus a little padding, measured with TextRenderer.
		/// </summary>
		private static int WidestItemWidth(AfListBox list, IReadOnlyList<string> names)
		{
			// Max throws on an empty list; ShowSaveChangesDialog returns before building the form
			// when there are no names. A 180-px widest name at 96 DPI gives 204.
			int allowance = DeviceUnits(list, ITEM_PADDING_ALLOWANCE);
			return names.Max(name => TextRenderer.MeasureText(name, list.ListBox.Font).Width) + allowance;
		}

		/// <summary>
		/// Rows come from VisibleRows, e.g. 2 items give 4 rows and 4 × 20 + 8 = 88, and 15 items
		/// give 10 rows and 208. Load replaces this guess.
		/// </summary>
		private static int EstimatedListHeight(int itemCount) => (VisibleRows(itemCount) * ESTIMATED_ROW_HEIGHT) + LIST_CHROME;

		/// <summary>
		/// Pads the visible part of the list out to at least <see cref="MIN_LIST_ROWS"/>
		/// rows, while still capping the scrollable
		/// area at <see cref="MAX_LIST_ROWS"/>.
		/// </summary>
		private static int VisibleRows(int itemCount) => Math.Clamp(itemCount, MIN_LIST_ROWS, MAX_LIST_ROWS);

		/// <summary>
		/// Parents the dialog to the current active form (even another modal) so it
		/// stacks on top. If no form is active or discovered, uses just
		/// ShowDialog.
		/// </summary>
		private static DialogResult Show(string title, string msg, KryptonMessageBoxButtons buttons, Bitmap icon)
		{
			using MsgForm dialog = new MsgForm(title, msg, buttons, icon);
			Form owner = AfForm.GetActiveOrMostRecentForm();
			// A form can't be shown with itself as owner, so that case and a null owner both fall
			// back to plain ShowDialog.
			return owner == null || owner == dialog ? dialog.ShowDialog() : dialog.ShowDialog(owner);
		}

		#endregion

		#region Standard dialog

		/// <summary>
		/// Hand-built dialog so the image sits beside the text.
		/// </summary>
		private sealed class MsgForm : KryptonForm
		{
			/// <summary>
			/// Row 0 holds the optional image (column 0) and the text (column 1); row 1 holds the
			/// button panel spanning both columns.
			/// </summary>
			public MsgForm(string title, string msg, KryptonMessageBoxButtons buttons, Bitmap icon)
			{
				Text = title;
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MinimizeBox = false;
				MaximizeBox = false;
				CloseBox = true;
				ShowIcon = false;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterParent;
				TopMost = true;

				TableLayoutPanel table = new TableLayoutPanel
				{
					ColumnCount = 2,
					RowCount = 2,
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
					Padding = new Padding(12, 12, 12, 10),
					Dock = DockStyle.Fill
				};
				table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

				// Without an image, column 0 of the first row stays empty and its AutoSize width
				// follows the other rows.
				if (icon != null)
				{
					PictureBox picture = new PictureBox
					{
						Image = icon,
						SizeMode = PictureBoxSizeMode.AutoSize,
						Margin = new Padding(0, 0, 12, 0)
					};
					table.Controls.Add(picture, 0, 0);
				}

				// These limits are unscaled; ApplyTextWidth replaces them in Load.
				AfWrapLabel label = new AfWrapLabel
				{
					Text = msg,
					AutoSize = true,
					MaximumSize = new Size(MAX_TEXT_WIDTH, 0),
					MinimumSize = new Size(MIN_TEXT_WIDTH, 0),
					Margin = new Padding(0, 2, 0, 10)
				};
				table.Controls.Add(label, 1, 0);

				// Right-to-left flow with a right anchor keeps the buttons against the dialog's
				// right edge.
				FlowLayoutPanel btnPanel = new FlowLayoutPanel
				{
					FlowDirection = FlowDirection.RightToLeft,
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
					Anchor = AnchorStyles.Right,
					Margin = new Padding(0)
				};

				table.Controls.Add(btnPanel, 0, 1);
				table.SetColumnSpan(btnPanel, 2);

				BuildButtons(btnPanel, buttons);
				Controls.Add(table);

				// Shrink wrap
				AutoSize = false;
				// The order matters: the label's font is updated before the width limits are
				// applied, buttons are sized, and layout runs, so PreferredSize is read only after
				// everything it measures is final.
				Load += (_, _) =>
				{
					label.UpdateFont();
					ApplyTextWidth(label);
					ApplyButtonSizes(btnPanel);
					table.PerformLayout();
					Size preferred = table.PreferredSize;
					ClientSize = new Size(preferred.Width, preferred.Height);
					
					// AcceptButton is an IButtonControl, hence the type test; every button set in
					// BuildButtons marks one accept button, so focus starts on it.
					if (AcceptButton is Control accept)
						ActiveControl = accept;
				};
			}

			/// <summary>
			/// Definitions are listed left to right. The OK-only set marks OK as both accept and
			/// cancel, so Enter and Escape both return OK; AbortRetryIgnore takes Retry as default
			/// and Abort as cancel. Unlisted values fall back to OK.
			/// </summary>
			private void BuildButtons(FlowLayoutPanel panel, KryptonMessageBoxButtons type)
			{
				(string text, DialogResult result, bool isAccept, bool isCancel)[] defs = type switch
				{
					KryptonMessageBoxButtons.OK => [("&OK", DialogResult.OK, true, true)],
					KryptonMessageBoxButtons.OKCancel => [("&OK", DialogResult.OK, true, false), ("&Cancel", DialogResult.Cancel, false, true)],
					KryptonMessageBoxButtons.YesNo => [("&Yes", DialogResult.Yes, true, false), ("&No", DialogResult.No, false, true)],
					KryptonMessageBoxButtons.YesNoCancel => [
						("&Yes", DialogResult.Yes, true, false), 
						("&No", DialogResult.No, false, false), 
						("&Cancel", DialogResult.Cancel, false, true)],
					KryptonMessageBoxButtons.RetryCancel => [("&Retry", DialogResult.Retry, true, false), ("&Cancel", DialogResult.Cancel, false, true)],
					KryptonMessageBoxButtons.AbortRetryIgnore => [
						("&Abort", DialogResult.Abort, false, true), 
						("&Retry", DialogResult.Retry, true, false), 
						("&Ignore", DialogResult.Ignore, false, false)],
					_ => [("&OK", DialogResult.OK, true, true)]
				};

				// The right-to-left panel places the first-added button rightmost, so adding in
				// reverse keeps definition order on screen: for YesNoCancel, Cancel goes in first
				// and the row reads Yes, No, Cancel.
				for (int i = defs.Length - 1; i >= 0; i--)
				{
					(string text, DialogResult result, bool isAccept, bool isCancel) = defs[i];
					AfButton button = NewDialogButton(text, result, AfButtonSize.BUTTON_50X25);
					panel.Controls.Add(button);
					if (isAccept) AcceptButton = button;
					if (isCancel) CancelButton = button;
				}
			}
		}

		#endregion

		#region Save-changes dialog

		/// <summary>
		/// Save-changes dialog: named list of unsaved items with Save / Don't Save / Cancel.
		/// </summary>
		public static SavePromptResult ShowSaveChangesDialog(IReadOnlyList<string> unsavedItemNames)
		{
			// A null or empty list shows nothing and reports DontSave.
			if (unsavedItemNames == null || unsavedItemNames.Count == 0)
				return SavePromptResult.DontSave;

			using SaveChangesForm dialog = new SaveChangesForm(unsavedItemNames);
			Form owner = AfForm.GetActiveOrMostRecentForm();
			DialogResult result = owner == null || owner == dialog ? dialog.ShowDialog() : dialog.ShowDialog(owner); 	
			// Save comes only from Yes and Don't Save only from No; Cancel, the close box or any
			// other result gives Cancel.
			return result switch
			{
				DialogResult.Yes => SavePromptResult.Save,
				DialogResult.No => SavePromptResult.DontSave,
				_ => SavePromptResult.Cancel
			};
		}

		/// <summary>
		/// Save-changes dialog: open items listed one per line, three buttons
		/// spread across the whole dialog width, Save the default.
		/// </summary>
		private sealed class SaveChangesForm : KryptonForm
		{
			public SaveChangesForm(IReadOnlyList<string> names)
			{
				// The title bar is left empty; AccessibleName still names the dialog to
				// accessibility tools.
				Text = string.Empty;
				AccessibleName = "Save Changes";
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MinimizeBox = false;
				MaximizeBox = false;
				CloseBox = true;
				ShowIcon = false;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterParent;
				TopMost = true;

				TableLayoutPanel table = new TableLayoutPanel
				{
					ColumnCount = 1,
					RowCount = 3,
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
					Padding = new Padding(20, 18, 20, 16),
					Dock = DockStyle.Fill
				};

				table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
				table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

				AfWrapLabel heading = new AfWrapLabel
				{
					Text = "Save changes to the following items?",
					AutoSize = true,
					MaximumSize = new Size(MAX_TEXT_WIDTH, 0),
					MinimumSize = new Size(MIN_TEXT_WIDTH, 0),
					Margin = new Padding(0, 0, 0, 12)
				};

				table.Controls.Add(heading, 0, 0);

				// Items can't be selected, only read. Width and height are placeholders until
				// Load, where HorizontalExtent lets long names scroll sideways.
				AfListBox listBox = new AfListBox
				{
					SelectionMode = SelectionMode.None,
					HorizontalScrollbar = true,
					Anchor = AnchorStyles.Left | AnchorStyles.Right,
					Width = MIN_TEXT_WIDTH,
					Height = EstimatedListHeight(names.Count),
					Margin = new Padding(0, 0, 0, 16)
				};

				foreach (string name in names)
					listBox.Items.Add(name);

				table.Controls.Add(listBox, 0, 1);

				TableLayoutPanel btnRow = new TableLayoutPanel
				{
					ColumnCount = 3,
					RowCount = 1,
					AutoSize = true,
					AutoSizeMode = AutoSizeMode.GrowAndShrink,
					Dock = DockStyle.Fill,
					Margin = new Padding(0)
				};

				// Three equal percent columns split the row's width, which fills the table width
				// set by the heading and list.
				for (int i = 0; i < 3; i++)
					btnRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));

				btnRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

				// Save and Don't Save return Yes and No, which ShowSaveChangesDialog maps back.
				AfButton btnSave = SpreadButton("&Save", DialogResult.Yes, first: true);
				AfButton btnDontSave = SpreadButton("&Don't Save", DialogResult.No);
				AfButton btnCancel = SpreadButton("&Cancel", DialogResult.Cancel, last: true);

				btnRow.Controls.Add(btnSave, 0, 0);
				btnRow.Controls.Add(btnDontSave, 1, 0);
				btnRow.Controls.Add(btnCancel, 2, 0);

				AcceptButton = btnSave;
				CancelButton = btnCancel;

				table.Controls.Add(btnRow, 0, 2);
				Controls.Add(table);

				// Shrink wrap
				AutoSize = false;
				Load += (_, _) =>
				{
					heading.UpdateFont();
					ApplyTextWidth(heading);
					int contentWidth = WidestItemWidth(listBox, names);
					// The list takes the wider of heading and content, clamped to the scaled
					// limits: heading 300 and content 620 at 96 DPI give 500.
					listBox.Width = Math.Clamp(Math.Max(heading.PreferredSize.Width, contentWidth), DeviceUnits(listBox, MIN_TEXT_WIDTH), DeviceUnits(listBox, MAX_TEXT_WIDTH));
					// The extent is the full content width, so in the example above 620 exceeds
					// 500 and the list scrolls horizontally.
					listBox.HorizontalExtent = contentWidth;
					// There is always an item 0 here; the scaled 20 px keeps rows from being
					// shorter than the estimate.
					int itemHeight = Math.Max(listBox.GetItemHeight(0), DeviceUnits(listBox, ESTIMATED_ROW_HEIGHT));
					int hScrollBar = contentWidth > listBox.Width ? SystemInformation.HorizontalScrollBarHeight : 0;
					// Example at 96 DPI with 20-px rows: 3 items give 4 × 20 + 8 = 88, plus the
					// scroll bar height when content is wider than the list.
					listBox.Height = (VisibleRows(names.Count) * itemHeight) + DeviceUnits(listBox, LIST_CHROME) + hScrollBar;
					ApplyButtonSizes(btnRow);
					table.PerformLayout();
					Size preferred = table.PreferredSize;
					ClientSize = new Size(preferred.Width, preferred.Height);
					// Focus starts on Save, matching AcceptButton.
					ActiveControl = btnSave;
				};
			}
		}

		#endregion
	}
}

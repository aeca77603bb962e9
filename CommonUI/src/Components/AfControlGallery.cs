/*
 * Builds a tabbed form that sets each Af wrapper control beside the plain Krypton or native
 * control it wraps, one control family per tab. The constructor calls one builder per tab. Each
 * builder starts with Page, which makes a fresh four-column grid and stores it in _rows, then adds
 * Section dividers and Row entries into that grid. SampleIcon draws a numbered bitmap for every
 * specimen that needs an icon and keeps it in _icons; Dispose releases those bitmaps and the
 * heading font. The Sizing tab measures buttons in a throwaway form before drawing them, and the
 * Dialogs tab adds buttons that open common dialogs on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Reflection;
using BrightIdeasSoftware;
using Krypton.Toolkit;

namespace CommonUI.Components
{
	/// <summary>
	/// Lays every Af wrapper out next to the plain toolkit control it wraps.
	///
	/// HOW TO USE IT
	/// =============
	/// BY HAND. Build this form, open each tab, and compare the `Af` control in
	/// the LEFT column with the plain toolkit control on its RIGHT. Any visible
	/// difference is a finding, but not automatically a defect — a wrapper may
	/// deliberately diverge — so every difference must be judged, not assumed wrong.
	/// </summary>
	public sealed class AfControlGallery : AfForm
	{
		/// <summary>
		/// Absolute widths in pixels for the description column and the two specimen columns; Page
		/// applies them, and Row caps the description label just inside the first one.
		/// </summary>
		private const int WhatColumnWidth = 290;
		private const int SpecimenColumnWidth = 210;

		// The icons drawn for the specimens. Owned by the form and disposed with it.
		private readonly List<Image> _icons = new List<Image>();
		/// <summary>
		/// Bold copy of the form font, shared by every heading label that Chrome makes; it is
		/// created in the constructor before any tab is built and disposed in Dispose.
		/// </summary>
		private readonly Font _headingFont;

		/// <summary>
		/// Fills the client area; each Page call appends one TabPage, so tabs appear in the order
		/// the constructor builds them.
		/// </summary>
		private readonly TabControl _tabs;

		// The current page's grid, and the next icon number to draw.
		private TableLayoutPanel _rows;
		/// <summary>
		/// Never reset, so icon digits keep counting up across all tabs rather than restarting on
		/// each page; each SampleIcon call adds one before drawing.
		/// </summary>
		private int _iconNumber;

		// The container the transparent-toolbar bench is hosted in.
		private enum HostKind { KryptonPanel, PlainPanel, SplitPane }

		public AfControlGallery()
		{
			// The caption reads the Krypton assembly version at run time from the KryptonButton
			// type, so the title always names the toolkit build actually loaded.
			Text = $"Af control gallery — Krypton {typeof(KryptonButton).Assembly.GetName().Version}";
			ClientSize = new Size(1120, 900);
			StartPosition = FormStartPosition.CenterScreen;
			// Must be set before the Build calls below, because Chrome reads _headingFont for
			// every bold label.
			_headingFont = new Font(Font, FontStyle.Bold);

			_tabs = new TabControl { Dock = DockStyle.Fill };
			Controls.Add(_tabs);

			// Each builder depends on Page having set _rows first, so the calls run one after
			// another and each leaves _rows pointing at its own tab's grid.
			BuildButtonsTab();
			BuildTextTab();
			BuildInputsTab();
			BuildListsTab();
			BuildContainersTab();
			BuildHostsTab();
			BuildDialogsTab();
			BuildEmptyStatesTab();
			BuildSizingTab();
		}

		// ------------------------------------------------------------------
		// One tab per control family
		// ------------------------------------------------------------------

		private void BuildButtonsTab()
		{
			Page("Buttons");
			Section("AfButton — every row must show its icon, its text, or both");
			// The left specimen uses the wrapper's defaults; the right one auto-sizes with
			// GrowAndShrink, so any width difference between them comes from the wrapper.
			Row("Icon only, AutoSize, ButtonSize NONE",
				"ours TIGHT to the icon; the plain one wider — that gap is the wrapper's icon pin",
				IconButton(), PlainIconButton(AfButtonSize.NONE));
			Row("Icon only, disabled",
				"ours keeps a FULL-COLOUR icon; the plain one is washed out",
				Disable(IconButton()), Disable(PlainIconButton(AfButtonSize.NONE)));
			Row("Icon only, ButtonSize ICON_30x30",
				"ours tight; MinimumSize alone does not make the plain one tight",
				IconButton(AfButtonSize.ICON_30x30), PlainIconButton(AfButtonSize.ICON_30x30));
			// GrowOnly never shrinks below the control's starting size, so this icon-only button
			// comes out wider than the auto-sized rows above it.
			Row("Icon only, AfButton pinned to GrowOnly (what it used to default to)",
				"WIDER than the rows above — this is what was fixed, kept so the difference stays visible",
				GrowOnlyIconButton(), PlainIconButton(AfButtonSize.NONE));
			// The counterpart passes stated = true, so it gets a fixed size with AutoSize off
			// instead of a minimum size, matching how IconOnly is built.
			Row("Icon only, via AfButton.IconOnly(...)",
				"TIGHT to the icon — the sanctioned way to build one",
				AfButton.IconOnly(SampleIcon(), AfButtonSize.ICON_30x30), PlainIconButton(AfButtonSize.ICON_30x30, true));
			Row("Text only, AutoSize",
				"“Export results” complete, not clipped",
				new AfButton { Text = "Export results" }, PlainTextButton("Export results"));
			Row("Text and icon",
				"both visible, icon left of text",
				TextAndIcon(), PlainTextAndIcon());
			Row("Text and icon, disabled",
				"both visible, greyed",
				Disable(TextAndIcon()), Disable(PlainTextAndIcon()));

			Section("AfToggleButton — the palette themes the checked look; we must not hand-paint it");
			Row("Icon only, unchecked",
				"icon visible, ordinary button chrome",
				IconToggle(false), PlainToggle(false));
			Row("Icon only, checked",
				"icon visible, clearly pressed in",
				IconToggle(true), PlainToggle(true));
			Row("Text, checked",
				"text visible, clearly pressed in",
				new AfToggleButton { Text = "Group results", Checked = true },
				new KryptonCheckButton { Text = "Group results", Checked = true });

			Section("Tick and choose — thin wrappers, included so they stay thin");
			Row("AfCheckBox, checked",
				"box ticked, label beside it",
				new AfCheckBox { Text = "Include headers", Checked = true },
				new KryptonCheckBox { Text = "Include headers", Checked = true });
			Row("AfRadioButton, checked",
				"dot filled, label beside it",
				new AfRadioButton { Text = "All servers", Checked = true },
				new KryptonRadioButton { Text = "All servers", Checked = true });
			// Only a single plain OK button serves as the counterpart, since the toolkit has no
			// OK/Cancel pair of its own.
			Row("AfButtonOk / AfButtonCancel",
				"both labelled and the same size as each other",
				OkCancelPair(), PlainTextButton("OK"));
		}

		private void BuildTextTab()
		{
			Page("Text");
			Section("Labels — ours beside the toolkit's, at the same text");
			Row("AfLabel, AutoSize",
				"full sentence visible, not clipped",
				new AfLabel { Text = "The quick brown fox jumps over the lazy dog", AutoSize = true },
				new KryptonLabel { Text = "The quick brown fox jumps over the lazy dog", AutoSize = true });
			Row("AfWrapLabel, fixed width",
				"text WRAPS onto more than one line",
				new AfWrapLabel { Text = "The quick brown fox jumps over the lazy dog", Size = new Size(190, 46) },
				new KryptonWrapLabel { Text = "The quick brown fox jumps over the lazy dog", Size = new Size(190, 46) });
			Row("AfGroupBox with a caption",
				"caption visible on the frame",
				new AfGroupBox { Text = "Options", Size = new Size(190, 70) },
				new KryptonGroupBox { Text = "Options", Size = new Size(190, 70) });
		}

		private void BuildInputsTab()
		{
			Page("Inputs");
			Section("CueHint — the toolkit's placeholder, for inputs only");
			// The cue hint is set after construction because CueHint is a nested object whose text
			// is assigned through its own property.
			var emptyWithHint = new AfTextBox { Size = new Size(190, 25) };
			emptyWithHint.CueHint.CueHintText = "Type to filter";
			var emptyWithHintPlain = new KryptonTextBox { Size = new Size(190, 25) };
			emptyWithHintPlain.CueHint.CueHintText = "Type to filter";
			Row("AfTextBox, empty",
				"grey prompt text visible",
				emptyWithHint, emptyWithHintPlain);
			// The hint text is something that must never be seen, so if it shows through beside
			// the value, the row fails at a glance.
			var filledWithHint = new AfTextBox { Size = new Size(190, 25), Text = "master" };
			filledWithHint.CueHint.CueHintText = "Should NOT appear";
			Row("AfTextBox, with a value",
				"NO prompt — the value instead",
				filledWithHint,
				new KryptonTextBox { Size = new Size(190, 25), Text = "master" });

			Section("The rest of the input family");
			var combo = new AfComboBox { Size = new Size(190, 25), DropDownStyle = ComboBoxStyle.DropDownList };
			combo.Items.Add("<all servers>");
			// Selecting index 0 after adding the single item makes the closed list show text;
			// without it the combo would paint empty and the row could not be judged.
			combo.SelectedIndex = 0;
			var comboPlain = new KryptonComboBox { Size = new Size(190, 25), DropDownStyle = ComboBoxStyle.DropDownList };
			comboPlain.Items.Add("<all servers>");
			comboPlain.SelectedIndex = 0;
			Row("AfComboBox, DropDownList",
				"arrow glyph AND the selected text",
				combo, comboPlain);
			// The disabled specimen — what the combo paints when Enabled is false.
			var comboDisabled = new AfComboBox { Size = new Size(190, 25), DropDownStyle = ComboBoxStyle.DropDownList };
			comboDisabled.Items.Add("<all servers>");
			comboDisabled.SelectedIndex = 0;
			// The counterpart is null, so the note takes the plain column and the notes column
			// shows only the expectation.
			Row("AfComboBox, disabled",
				"text still readable, greyed",
				Disable(comboDisabled), null, "the plain row above is the control");
			Row("AfDateTimePicker",
				"a date visible, with its dropdown glyph",
				new AfDateTimePicker { Size = new Size(190, 25) },
				new KryptonDateTimePicker { Size = new Size(190, 25) });
			Row("AfRichTextBox",
				"the text visible, editable area framed",
				new AfRichTextBox { Size = new Size(190, 46), Text = "SELECT 1" },
				new KryptonRichTextBox { Size = new Size(190, 46), Text = "SELECT 1" });
			// The counterpart is native, so the note is appended to the expectation in the notes
			// column rather than shown in the plain column.
			Row("AfNumberSpinner",
				"value AND both spin arrows",
				new AfNumberSpinner { Size = new Size(190, 25), Value = 30 },
				new NumericUpDown { Size = new Size(190, 25), Value = 30 },
				"wraps NumericUpDown — the native control is the counterpart");
			Row("AfSearchBox",
				"prompt text and the clear affordance",
				new AfSearchBox { Size = new Size(190, 25) },
				null, "composite over AfTextBox — no toolkit counterpart");
			Row("AfPassword",
				"dots, not the characters",
				new AfPassword { Size = new Size(190, 25), Text = "hunter2" },
				null, "composite over AfTextBox — no toolkit counterpart");
			Row("AfSqlTextBox",
				"SQL visible, keywords coloured",
				new AfSqlTextBox { Size = new Size(190, 46), Text = "SELECT * FROM sys.databases" },
				null, "composite over a UserControl — no toolkit counterpart");
		}

		private void BuildListsTab()
		{
			Page("Lists and trees");
			Section("Populated — the ordinary case, which must look ordinary");
			var tree = new AfTreeView { Size = new Size(190, 90) };
			tree.Nodes.Add("A node");
			var treePlain = new KryptonTreeView { Size = new Size(190, 90) };
			treePlain.Nodes.Add("A node");
			Row("AfTreeView, one node",
				"the node visible",
				tree, treePlain);

			var list = new AfListBox { Size = new Size(190, 90) };
			list.Items.Add("master"); list.Items.Add("msdb");
			var listPlain = new KryptonListBox { Size = new Size(190, 90) };
			listPlain.Items.Add("master"); listPlain.Items.Add("msdb");
			Row("AfListBox, two items",
				"both items visible",
				list, listPlain);

			Row("AfDataGridView, no rows",
				"column headers visible",
				GridWithColumn(), PlainGridWithColumn());

			var checkedList = new AfCheckedListBox { Size = new Size(190, 90) };
			// The second argument ticks the item as it is added, which the row expects to see.
			checkedList.Items.Add("AdventureWorks", true);
			Row("AfCheckedListBox, one item",
				"item visible AND its tick",
				checkedList, new System.Windows.Forms.CheckedListBox { Size = new Size(190, 90) },
				"wraps the native CheckedListBox — the native control is the counterpart");

			Row("AfObjectListView, details view",
				"column header visible",
				new AfObjectListView { Size = new Size(190, 90), View = View.Details },
				null, "wraps BrightIdeas ObjectListView — no toolkit counterpart");
		}

		private void BuildContainersTab()
		{
			Page("Containers");
			Section("Panels — the background is the whole job");
			Row("AfKryptonPanel",
				"themed background, no border artefacts",
				new AfKryptonPanel { Size = new Size(190, 60) },
				new KryptonPanel { Size = new Size(190, 60) });
			Row("AfPanel",
				"plain background, nothing drawn over it",
				new AfPanel { Size = new Size(190, 60), BorderStyle = BorderStyle.FixedSingle },
				new System.Windows.Forms.Panel { Size = new Size(190, 60), BorderStyle = BorderStyle.FixedSingle },
				"wraps the native Panel — the native control is the counterpart");
			Row("AfFlowLayoutPanel with three buttons",
				"all THREE buttons visible, in a row",
				FlowWithButtons(), null,
				"wraps the native FlowLayoutPanel — layout host, not a painter");

			Section("Not covered here yet — add a row when one of these is suspected");
			// A plain Label stands in the Ours column so the grid still has a control there; Row
			// requires a non-null ours.
			Row("AfSplitPane, AfNavigator, AfWebBrowser, AfProgressSpinner, the AfRibbon* family",
				"nothing — these need a host sized like the real screen to say anything",
				new Label { Text = "(not rendered)", AutoSize = true },
				null, "deliberately absent, not forgotten");
		}

		private void BuildEmptyStatesTab()
		{
			Page("Empty states");
			Section("Each panel must show its message, centred, over an empty control");
			Row("AfTreeView, no nodes",
				"message visible",
				new AfTreeView { Size = new Size(190, 90), WaterMarkText = "No servers configured" },
				new KryptonTreeView { Size = new Size(190, 90) });
			var treeWithRow = new AfTreeView { Size = new Size(190, 90), WaterMarkText = "Should NOT appear" };
			treeWithRow.Nodes.Add("A node");
			Row("AfTreeView, one node",
				"NO message — the node instead",
				treeWithRow, null, "the populated row on the trees tab is the control");
			Row("AfObjectListView, no items",
				"message visible (via EmptyListMsg)",
				new AfObjectListView { Size = new Size(190, 90), View = View.Details, WaterMarkText = "No results" },
				null, "no toolkit counterpart");
			Row("AfCheckedListBox, no items",
				"message visible",
				new AfCheckedListBox { Size = new Size(190, 90), WaterMarkText = "No databases" },
				new System.Windows.Forms.CheckedListBox { Size = new Size(190, 90) },
				"the native control shows nothing — that is the point of ours");
			var list = new AfDataListView { Size = new Size(190, 90), View = View.Details };
			// This control takes its message through a method call rather than the WaterMarkText
			// property the other empty-state specimens use.
			list.SetWaterMarkText("No differences");
			Row("AfDataListView, no items",
				"message visible",
				list,
				new System.Windows.Forms.ListView { Size = new Size(190, 90), View = View.Details },
				"the native control shows nothing — that is the point of ours");
		}

		private void BuildHostsTab()
		{
			Page("Hosts");
			Section("The same button, in different containers — the host is the only variable");
			// Each row in this section builds the same 30×30 icon button and changes only the
			// transparency or the container, through HostedButton.
			Row("TRANSPARENT FlowLayoutPanel in a KryptonPanel (the bench's finding)",
				"icon visible and whole — a clipped glyph here is the V105 compositing fault",
				HostedButton(transparent: true, HostKind.KryptonPanel), null, "the rows below are the controls");
			Row("Same, but an OPAQUE FlowLayoutPanel (isolates transparency)",
				"icon visible — correct on both versions in the bench",
				HostedButton(transparent: false, HostKind.KryptonPanel), null, "control row");
			Row("Transparent, NO Krypton ancestor (isolates the parent)",
				"icon visible — correct on both versions in the bench",
				HostedButton(transparent: true, HostKind.PlainPanel), null, "control row");
			Row("Transparent, inside a SPLIT-PANE panel (what OmniScript actually uses)",
				"icon visible — this is the configuration the product ships",
				HostedButton(transparent: true, HostKind.SplitPane), null,
				"the row the bench does not have");

			Section("Borders — the content area is derived from the border");
			// Both rows call BorderedButton and differ only in the DrawBorders value set on
			// StateCommon.
			Row("DrawBorders = None on StateCommon",
				"icon visible — None means draw no borders",
				BorderedButton(PaletteDrawBorders.None), null, "compare with Inherit below");
			Row("DrawBorders = Inherit on StateCommon",
				"icon visible — Inherit is NOT the same as None",
				BorderedButton(PaletteDrawBorders.Inherit), null, "compare with None above");
		}

		private void BuildDialogsTab()
		{
			Page("Dialogs");
			Section("Common dialogs — Krypton substitutes for the framework's, so these are its surface");
			// The caption is worked out once, while the form is built, so it shows the flag's
			// value at that moment and does not change if the flag changes later.
			Row("Framework SaveFileDialog (UseKryptonFileDialogs = " + ReadUseKryptonFileDialogs() + ")",
				"opens, is themed consistently, and returns a path",
				LaunchButton("Open a SaveFileDialog", () =>
				{
					// The form is passed as owner so the dialog opens modal over the gallery; the
					// using block disposes it once ShowDialog returns.
					using (SaveFileDialog dialog = new SaveFileDialog { FileName = "results.csv" })
						dialog.ShowDialog(this);
				}),
				null, "the framework type IS the Krypton one when substitution is on");
			Row("KryptonMessageBox (V105 #3767 changed its button layout)",
				"readable, buttons laid out sensibly, not clipped",
				LaunchButton("Open a KryptonMessageBox", () =>
					KryptonMessageBox.Show(this, "The script completed with warnings.",
						"OmniScript", KryptonMessageBoxButtons.OKCancel,
						KryptonMessageBoxIcon.Asterisk)),
				null, "ours does not wrap this yet");
			Row("Framework FolderBrowserDialog (V105 changed its drawing)",
				"opens and is navigable",
				LaunchButton("Open a FolderBrowserDialog", () =>
				{
					using (FolderBrowserDialog dialog = new FolderBrowserDialog())
						dialog.ShowDialog(this);
				}),
				null, "no Af wrapper — used bare in the product");
		}

		private void BuildSizingTab()
		{
			Page("Sizing");
			Section("Is AfButtonContentFloor still needed on this toolkit version?");
			// The labels go from short to long so the measured widths span both cases: the short
			// ones fit the 200 px limit, while the longest is likely to go past it.
			foreach (string label in new[] { "OK", "Cancel", "Export", "Send to Script", "Compare with currently selected database servers" })
			{
				int textWidth;
				int plainWidth;
				int wrappedWidth;
				// A throwaway form hosts both buttons so they can be created and measured; leaving
				// the using block disposes the form and its children, so only the measured numbers
				// leave the block.
				using (var probe = new Form())
				{
					// The wrapper is left at its defaults while the plain button is set to
					// AutoSize with GrowOnly, so the two preferred widths compare wrapper against
					// toolkit.
					var wrapped = new AfButton { Values = { Text = label } };
					var plain = new KryptonButton { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Values = { Text = label } };
					probe.Controls.Add(wrapped);
					probe.Controls.Add(plain);
					// Creating the controls before measuring gives GetPreferredSize a live control
					// to work with, not one that has not been created yet.
					probe.CreateControl();

					// Plain text width for reference, measured with the wrapper's font so all
					// three numbers use the same typeface.
					textWidth = TextRenderer.MeasureText(label, wrapped.Font).Width;
					// Size.Empty asks for the preferred size with no constraint. For example, a
					// plain width of 75 and a wrapped width of 75 produce the +0 message; 75 and
					// 83 produce +8.
					plainWidth = plain.GetPreferredSize(Size.Empty).Width;
					wrappedWidth = wrapped.GetPreferredSize(Size.Empty).Width;
				}

				// Fresh controls are built for display because the measured ones were disposed
				// with the probe form. When the plain width is over 200 px, the counterpart is
				// null and the width note takes the plain column.
				Row($"'{label}' — text {textWidth}px · plain {plainWidth}px · AfButton {wrappedWidth}px (+{wrappedWidth - plainWidth})",
					wrappedWidth == plainWidth
						? "+0 — the wrapper is not interfering"
						: $"+{wrappedWidth - plainWidth} — the wrapper is adding width",
					Specimen(label, wrappedWidth),
					plainWidth <= 200 ? PlainTextButton(label) : null,
					plainWidth > 200 ? $"plain is {plainWidth}px — too wide to draw here" : null);
			}
		}

		/// <summary>
		/// Builds one SIZING specimen. A button wider than 200 px would not fit the
		/// specimen column, so it is described instead of drawn.
		/// </summary>
		private Control Specimen(string label, int wrapped)
		{
			// 200 px keeps a drawn button inside the 210 px specimen column, leaving room for the
			// 12 px right margin Row adds, give or take a few pixels.
			if (wrapped > 200)
				return new Label { Text = $"({wrapped}px — too wide to draw here)", AutoSize = true };
			return new AfButton { Values = { Text = label } };
		}

		// ------------------------------------------------------------------
		// Hosts
		// ------------------------------------------------------------------

		/// <summary>
		/// A KryptonButton pinned to 30×30 in a FlowLayoutPanel with a 1px top
		/// padding, transparent or opaque, placed in the container <paramref name="host"/> names.
		/// </summary>
		private Control HostedButton(bool transparent, HostKind host)
		{
			// AutoSize is off so the button keeps exactly 30×30 whatever its content, making the
			// host the only thing that differs between rows.
			var button = new KryptonButton
			{
				AutoSize = false,
				Size = new Size(30, 30),
				Margin = new Padding(1, 0, 1, 0),
				Values = { Text = string.Empty, Image = SampleIcon() },
			};

			// Docked to the top of whichever host takes it; the 34 px height leaves room for the
			// 30 px button plus the 1 px top padding.
			var inner = new FlowLayoutPanel
			{
				Dock = DockStyle.Top,
				Height = 34,
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				BackColor = transparent ? Color.Transparent : SystemColors.Control,
				Padding = new Padding(1, 1, 1, 0),
			};
			inner.Controls.Add(button);

			switch (host)
			{
				case HostKind.PlainPanel:
					// No Krypton ancestor at all — isolates the parent.
					return new Panel { Size = new Size(190, 38), Controls = { inner } };
				case HostKind.SplitPane:
					// The container the product ships the row in.
					AfSplitPane split = new AfSplitPane { Size = new Size(190, 76) };
					// Only the second pane gets the toolbar; the split pane is twice as tall as
					// the other hosts so both panes have room.
					split.Panel2.Controls.Add(inner);
					return split;
				// Covers HostKind.KryptonPanel, the only value not handled above.
				default:
					var host0 = new KryptonPanel { Size = new Size(190, 38) };
					host0.Controls.Add(inner);
					return host0;
			}
		}

		/// <summary>
		/// A button whose border drawing has been set explicitly, on its StateCommon.
		/// </summary>
		private KryptonButton BorderedButton(PaletteDrawBorders borders)
		{
			var button = new KryptonButton
			{
				AutoSize = false,
				Size = new Size(30, 30),
				Values = { Text = string.Empty, Image = SampleIcon() },
			};
			// Set on StateCommon, which every button state falls back to, so the chosen value
			// applies however the button is drawn.
			button.StateCommon.Border.DrawBorders = borders;
			return button;
		}

		private static Control LaunchButton(string caption, Action onClick)
		{
			var button = new AfButton { Text = caption };
			// The action runs only when the button is clicked, so no dialog opens while the
			// gallery is being built.
			button.Click += (_, _) => onClick();
			return button;
		}

		/// <summary>
		/// The resolved value of KryptonManager.UseKryptonFileDialogs, read by reflection.
		/// </summary>
		private static string ReadUseKryptonFileDialogs()
		{
			// Looked up by name so the gallery still builds and reports "property not found" if
			// the toolkit has no such public property.
			PropertyInfo property = typeof(KryptonManager).GetProperty("UseKryptonFileDialogs");
			if (property == null)
				return "property not found";
			try
			{
				// A static getter needs no instance, so null is passed; otherwise a new
				// KryptonManager is made just to read the value.
				object target = property.GetGetMethod()?.IsStatic == true ? null : new KryptonManager();
				return property.GetValue(target)?.ToString() ?? "null";
			}
			catch (Exception ex)
			{
				// Any failure in the getter or in making the instance is turned into text naming
				// the exception type, so building the tab never throws from here.
				return $"unreadable ({ex.GetType().Name})";
			}
		}

		// ------------------------------------------------------------------
		// Page and row construction
		// ------------------------------------------------------------------

		/// <summary>
		/// A tab is a GRID of four columns — What / Ours / Plain Toolkit / Notes —
		/// so the columns share one width down the whole tab.
		/// </summary>
		private void Page(string title)
		{
			// Each call makes a new page and grid and points _rows at it, so every Section and Row
			// after it goes into this tab until the next Page call.
			var page = new TabPage(title) { UseVisualStyleBackColor = true, AutoScroll = true };
			_rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true, Padding = new Padding(14) };
			_rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, WhatColumnWidth));
			_rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SpecimenColumnWidth));
			_rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SpecimenColumnWidth));
			// The notes column takes whatever width is left after the 290 + 210 + 210 fixed
			// columns.
			_rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			page.Controls.Add(_rows);
			_tabs.TabPages.Add(page);
			// The column headers are always the first row of every grid.
			HeaderRow();
		}

		/// <summary>A row that carries the column titles.</summary>
		private void HeaderRow()
		{
			// RowCount and RowStyles grow together, so every row gets its own AutoSize style and
			// sizes to its tallest control. The same pattern is used in Section and Row.
			_rows.RowCount++;
			_rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			int r = _rows.RowCount - 1;
			// The outer columns get empty labels so all four cells in the header row are filled.
			_rows.Controls.Add(Chrome(string.Empty, bold: true), 0, r);
			_rows.Controls.Add(Chrome("OURS", bold: true), 1, r);
			_rows.Controls.Add(Chrome("PLAIN TOOLKIT", bold: true), 2, r);
			_rows.Controls.Add(Chrome(string.Empty, bold: true), 3, r);
		}

		/// <summary>A section divider spanning all four columns.</summary>
		private void Section(string title)
		{
			_rows.RowCount++;
			_rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			Label label = Chrome(title, bold: true);
			label.Margin = new Padding(0, 14, 0, 4);
			// Placed in column 0 and then spanned across all four, so long titles are not squeezed
			// into the description column.
			_rows.Controls.Add(label, 0, _rows.RowCount - 1);
			_rows.SetColumnSpan(label, 4);
		}

		/// <summary>One row: what it is supposed to do, then the two controls to compare, then the judgement.</summary>
		private void Row(string what, string expected, Control ours, Control counterpart, string note = null)
		{
			// Needs a prior Page call; _rows is null until then.
			_rows.RowCount++;
			_rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			int r = _rows.RowCount - 1;

			// The 12 px right margin keeps the specimen off the next column's content.
			ours.Margin = new Padding(0, 4, 12, 4);
			Label whatLabel = Chrome(what);
			// 282 is the 290 px column minus the 8 px right margin Chrome gives, so long
			// descriptions wrap inside their column; a height of 0 leaves the height unlimited.
			whatLabel.MaximumSize = new Size(282, 0);
			_rows.Controls.Add(whatLabel, 0, r);
			_rows.Controls.Add(ours, 1, r);
			if (counterpart != null)
			{
				counterpart.Margin = new Padding(0, 4, 12, 4);
				_rows.Controls.Add(counterpart, 2, r);
			}
			else
			{
				// With no counterpart, the note (or a default text) fills the plain column so the
				// grid has no empty cell.
				_rows.Controls.Add(Chrome(note ?? "no counterpart"), 2, r);
			}
			// The note is appended to the expectation only when a counterpart took the plain
			// column, so a note never shows twice.
			Label notes = Chrome(counterpart != null && !string.IsNullOrEmpty(note)
				? $"expect: {expected} — {note}" : $"expect: {expected}");
			_rows.Controls.Add(notes, 3, r);
		}

		/// <summary>A label that is clearly section chrome rather than a specimen.</summary>
		private Label Chrome(string text, bool bold = false)
		{
			// The top margin of 7 roughly lines label text up with specimens that carry a 4 px top
			// margin.
			return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 7, 8, 4), Font = bold ? _headingFont : Font };
		}

		/// <summary>An icon-only wrapper at its defaults, with the given button size.</summary>
		private AfButton IconButton(AfButtonSize size = AfButtonSize.NONE)
		{
			return new AfButton
			{
				ButtonSize = size,
				Values = { Image = SampleIcon(), Text = string.Empty },
			};
		}

		/// <summary>
		/// The state AfButton USED to settle in: AutoSizeMode GrowOnly. Kept so the
		/// difference from the rows above stays visible.
		/// </summary>
		private AfButton GrowOnlyIconButton()
		{
			return new AfButton
			{
				AutoSizeMode = AutoSizeMode.GrowOnly,
				Values = { Image = SampleIcon(), Text = string.Empty },
			};
		}

		private AfButton TextAndIcon()
		{
			return new AfButton
			{
				Text = "Export",
				Values = { Image = SampleIcon() },
			};
		}

		/// <summary>
		/// The control an icon-only <see cref="AfButton"/> is compared against.
		/// Without <paramref name="stated"/> it auto-sizes with <paramref name="size"/>
		/// as its MinimumSize; with it, AutoSize is off and the size is set outright.
		/// </summary>
		private KryptonButton PlainIconButton(AfButtonSize size = AfButtonSize.NONE, bool stated = false)
		{
			var control = new KryptonButton();
			if (stated)
			{
				control.AutoSize = false;
				// The size is set outright from the enum, with nothing left for auto-sizing to
				// change.
				control.Size = size.ToSize();
			}
			else
			{
				control.AutoSize = true;
				// GrowAndShrink lets the button shrink to its content, with the MinimumSize below
				// as the floor.
				control.AutoSizeMode = AutoSizeMode.GrowAndShrink;
				control.MinimumSize = size.ToSize();
			}
			control.Values.Image = SampleIcon();
			control.Values.Text = string.Empty;
			return control;
		}

		private static KryptonButton PlainTextButton(string label)
		{
			// GrowOnly matches how the Sizing tab's probe sets up the plain button, so the drawn
			// button and its measured width agree.
			var control = new KryptonButton { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
			control.Values.Text = label;
			return control;
		}

		private KryptonButton PlainTextAndIcon()
		{
			var control = PlainTextButton("Export");
			control.Values.Image = SampleIcon();
			return control;
		}

		private AfToggleButton IconToggle(bool isChecked)
		{
			return new AfToggleButton
			{
				Checked = isChecked,
				Values = { Image = SampleIcon(), Text = string.Empty },
			};
		}

		private KryptonCheckButton PlainToggle(bool isChecked)
		{
			// The 30×30 size takes effect because AutoSize is not turned on here.
			var control = new KryptonCheckButton { Checked = isChecked, Size = new Size(30, 30) };
			control.Values.Image = SampleIcon();
			control.Values.Text = string.Empty;
			return control;
		}

		/// <summary>OK always leads.</summary>
		private static Control OkCancelPair()
		{
			// The default left-to-right flow with no wrapping keeps the buttons on one line in the
			// order they are added, so OK comes first.
			var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
			row.Controls.Add(new AfButtonOk());
			row.Controls.Add(new AfButtonCancel());
			return row;
		}

		private static AfDataGridView GridWithColumn()
		{
			var grid = new AfDataGridView { Size = new Size(190, 90) };
			// One column with no rows, so only the header band has anything to show.
			grid.Columns.Add("name", "Name");
			return grid;
		}

		private static KryptonDataGridView PlainGridWithColumn()
		{
			var grid = new KryptonDataGridView { Size = new Size(190, 90) };
			grid.Columns.Add("name", "Name");
			return grid;
		}

		private Control FlowWithButtons()
		{
			var flow = new AfFlowLayoutPanel { Size = new Size(190, 40), WrapContents = false };
			for (int i = 0; i < 3; i++)
				flow.Controls.Add(AfButton.IconOnly(SampleIcon(), AfButtonSize.ICON_30x30));
			return flow;
		}

		/// <summary>
		/// Generic so the caller keeps the specific type and can wrap a constructor call in place,
		/// as Row arguments do.
		/// </summary>
		private static T Disable<T>(T control) where T : Control
		{
			control.Enabled = false;
			return control;
		}

		/// <summary>
		/// A real 24x24 icon with a digit on it, so two icons are distinguishable by EYE.
		/// </summary>
		private Image SampleIcon()
		{
			// The bitmap is not disposed here, because the caller's control draws it; _icons keeps
			// it until the form is disposed.
			var bitmap = new Bitmap(24, 24);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				// A solid opaque fill, so the icon is plainly visible and any clipping shows as a
				// missing edge of colour.
				graphics.Clear(Color.FromArgb(255, 20, 90, 170));
				graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
				// The font size is in pixels, so the digit size does not change with screen DPI
				// inside the fixed 24 px bitmap.
				using (var font = new Font("Segoe UI", 13f, FontStyle.Bold, GraphicsUnit.Pixel))
				using (var brush = new SolidBrush(Color.White))
				using (StringFormat format = new StringFormat())
				{
					format.Alignment = StringAlignment.Center;
					format.LineAlignment = StringAlignment.Center;
					// The digit is formatted with the invariant culture so it renders the same on
					// every locale.
					graphics.DrawString((++_iconNumber).ToString(CultureInfo.InvariantCulture),
						font, brush, new RectangleF(0, 0, 24, 24), format);
				}
			}
			_icons.Add(bitmap);
			return bitmap;
		}

		protected override void Dispose(bool disposing)
		{
			// The base call disposes the child controls first, so the images they hold are
			// released only after nothing is left to draw them.
			base.Dispose(disposing);
			// On the finalizer path only unmanaged cleanup is allowed, so the managed icons and
			// the font are left alone.
			if (!disposing)
				return;
			foreach (Image image in _icons)
				image.Dispose();
			_headingFont.Dispose();
		}
	}
}

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CommonUI.Components
{
    /// <summary>
    /// Builder class for creating Settings-style component rows with standard layout.
    /// Provides fluent API for creating consistent layouts with labels, controls, and optional descriptions.
    /// </summary>
    /// <remarks>
    /// Supports ComboBox, TextBox, NumberSpinner, and custom controls.
    /// </remarks>
    public class SettingsRowBuilder
    {
        /// <summary>
        /// Each row is a label plus a control added by the caller, and the control is repositioned
        /// by Build.
        /// </summary>
        private record RowItem(string Label, Control Control, string? Description);
        
        private readonly List<RowItem> _rows = new();
        private string _groupTitle = "";
        private int _groupWidth = 560;
        private int _startY = 16;
        private const int ROW_GAP = 8;
        private int _startX = 16;
        private const int LABEL_CONTROL_GAP = 8;
        private int _labelWidth = 140;

        /// <summary>
        /// Sets the group box title.
        /// </summary>
        /// <param name="title">The group box title</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder WithTitle(string title)
        {
            _groupTitle = title;
            return this;
        }

        /// <summary>
        /// Sets the group box width.
        /// </summary>
        /// <param name="width">The width in pixels</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder WithWidth(int width)
        {
            _groupWidth = width;
            return this;
        }

        /// <summary>
        /// Sets the width reserved for the label column (for alignment).
        /// Default is 140px.
        /// </summary>
        /// <param name="width">The label column width</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder WithLabelWidth(int width)
        {
            _labelWidth = width;
            return this;
        }

        /// <summary>
        /// Sets the starting position for the group box.
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder AtPosition(int x, int y)
        {
            _startX = x;
            _startY = y;
            return this;
        }

        /// <summary>
        /// Adds a row with label and control.
        /// </summary>
        /// <param name="label">Label text</param>
        /// <param name="control">The control (e.g., ComboBox, TextBox, NumberSpinner)</param>
        /// <param name="description">Optional description text below the control</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder AddRow(string label, Control control, string? description = null)
        {
            _rows.Add(new RowItem(label, control, description));
            return this;
        }

        /// <summary>
        /// Adds a ComboBox row with standard width (200px).
        /// </summary>
        /// <param name="label">Label text</param>
        /// <param name="name">Control name</param>
        /// <param name="items">ComboBox items</param>
        /// <param name="description">Optional description</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder AddComboBox(string label, string name, string[] items, string? description = null)
        {
            // DropDownList allows selecting only from the given items, not typing free text.
            var combo = new AfComboBox
            {
                Name = name,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DropDownWidth = 200,
                FormattingEnabled = true,
                Size = new Size(200, 21)
            };
            combo.Items.AddRange(items);
            return AddRow(label, combo, description);
        }

        /// <summary>
        /// Adds a TextBox row.
        /// </summary>
        /// <param name="label">Label text</param>
        /// <param name="name">Control name</param>
        /// <param name="width">Control width (default 200)</param>
        /// <param name="description">Optional description</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder AddTextBox(string label, string name, int width = 200, string? description = null)
        {
            var textBox = new AfTextBox
            {
                Name = name,
                Size = new Size(width, 21)
            };
            return AddRow(label, textBox, description);
        }

        /// <summary>
        /// Adds a NumberSpinner row.
        /// </summary>
        /// <param name="label">Label text</param>
        /// <param name="name">Control name</param>
        /// <param name="min">Minimum value</param>
        /// <param name="max">Maximum value</param>
        /// <param name="description">Optional description</param>
        /// <returns>This builder instance for chaining</returns>
        public SettingsRowBuilder AddNumberSpinner(string label, string name, int min = 0, int max = 100, string? description = null)
        {
            var spinner = new AfNumberSpinner
            {
                Name = name,
                Minimum = min,
                Maximum = max,
                Size = new Size(80, 21)
            };
            return AddRow(label, spinner, description);
        }

        /// <summary>
        /// Builds the group box with all configured rows.
        /// </summary>
        /// <returns>The configured AfGroupBox</returns>
        public AfGroupBox Build()
        {
            var groupBox = new AfGroupBox();
            groupBox.Values.Heading = _groupTitle;
            groupBox.Location = new Point(_startX, _startY);

            // Tab indices count rows only, starting at 0; labels and descriptions are not tab stops.
            int currentY = ROW_GAP;
            int rowIndex = 0;
            foreach (var item in _rows)
            {
                // Add label
                var label = new AfLabel
                {
                    Text = item.Label,
                    Location = new Point(16 - 4, currentY + 2),
                    AutoSize = true,
                    TabStop = false
                };
                groupBox.Panel.Controls.Add(label);

                // Position control
                item.Control.Location = new Point(16 - 4 + _labelWidth + LABEL_CONTROL_GAP, currentY);
                item.Control.TabIndex = rowIndex++;
                groupBox.Panel.Controls.Add(item.Control);
                
                // Rows are at least 21px high even if the control is shorter.
                currentY += Math.Max(item.Control.Height, 21);

                // Add optional description that wraps below the control
                if (!string.IsNullOrEmpty(item.Description))
                {
                    currentY += 2; // Small gap after control
                    
                    var descLabel = new AfWrapLabel
                    {
                        Text = item.Description,
                        Location = new Point(16 - 4 + _labelWidth + LABEL_CONTROL_GAP, currentY),
                        AutoSize = true,
                        MaximumSize = new Size(500 - _labelWidth, 0),
                        TabStop = false
                    };
                    
                    groupBox.Panel.Controls.Add(descLabel);
                    
                    // Estimate the wrapped height
                    var estimatedLines = (item.Description.Length / 50) + 1;
                    var descHeight = Math.Max(20, estimatedLines * 16);
                    currentY += descHeight;
                }

                currentY += ROW_GAP;
            }

            // With no rows the height is 8 + 8 + 15 = 31.
            groupBox.Size = new Size(_groupWidth, currentY + ROW_GAP + 15);
            return groupBox;
        }
    }
}

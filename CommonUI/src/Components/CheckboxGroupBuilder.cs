/*
 * A fluent builder that collects checkbox entries and, in Build, stacks them vertically inside a
 * new group box. Build returns the box along with a name-keyed dictionary of the created
 * checkboxes. Setter calls may come in any order before Build, and each Build creates fresh
 * controls from the same list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CommonUI.Components
{
    public class CheckboxGroupBuilder
    {
        private record CheckboxItem(string Name, string Text, string? Description);
        
        private readonly List<CheckboxItem> _items = new();
        private string _groupTitle = "";
        private int _groupWidth = 560;
        private int _startY = 16;
        private const int ITEM_PADDING = 8;
        private int _startX = 16;

        public CheckboxGroupBuilder WithTitle(string title)
        {
            _groupTitle = title;
            return this;
        }

        public CheckboxGroupBuilder WithWidth(int width)
        {
            _groupWidth = width;
            return this;
        }

        public CheckboxGroupBuilder AtPosition(int x, int y)
        {
            _startX = x;
            _startY = y;
            return this;
        }

        public CheckboxGroupBuilder AddCheckbox(string name, string text, string? description = null)
        {
            _items.Add(new CheckboxItem(name, text, description));
            return this;
        }

        public (AfGroupBox groupBox, Dictionary<string, AfCheckBox> checkboxes) Build()
        {
            var groupBox = new AfGroupBox();
            var checkboxes = new Dictionary<string, AfCheckBox>();
            
            groupBox.Values.Heading = _groupTitle;
            groupBox.Location = new Point(_startX, _startY);

            int currentY = ITEM_PADDING;
            int lastY = 0;
            foreach (var item in _items)
            {
                var checkbox = new AfCheckBox
                {
                    Name = item.Name,
                    AutoSize = true,
                    Location = new Point(12, currentY)
                };
                checkbox.Values.Text = item.Text;
                // Tab order follows insertion order, starting at 0.
                checkbox.TabIndex = checkboxes.Count;
                
                groupBox.Panel.Controls.Add(checkbox);
                // A repeated name adds both checkboxes to the panel, but the dictionary keeps only
                // the last one.
                checkboxes[item.Name] = checkbox;
                
                currentY += 20; 

                if (!string.IsNullOrEmpty(item.Description))
                {
                    // The description is indented 18 pixels past the checkbox and capped at 500
                    // pixels wide, whatever the group width.
                    var descLabel = new AfWrapLabel
                    {
                        Text = item.Description,
                        Location = new Point(12 + 18, currentY),
                        AutoSize = true,
                        MaximumSize = new Size(500, 0),
                        TabStop = false
                    };
                    
                    groupBox.Panel.Controls.Add(descLabel);
                    
                    // Example: a 130-character description gives 130/60+1 = 3 lines and a height
                    // of max(20, 48) = 48. From currentY 8, the checkbox adds 20 to reach 28, the
                    // description adds 48 to reach 76, and padding brings it to 84.
                    int estimatedLines = (item.Description.Length / 60) + 1;
                    int descHeight = Math.Max(20, estimatedLines * 16);
                    currentY += descHeight;
                }
                
                currentY += ITEM_PADDING;
                lastY = currentY;
            }

            // With no items, lastY stays 0 and the box is 28 pixels tall.
            groupBox.Size = new Size(_groupWidth, lastY + ITEM_PADDING + 20);

            return (groupBox, checkboxes);
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace CommonUI.Components;

/// <summary>
/// Composes the repeated "panel of radio buttons" pattern into one fluent call, laying the
/// buttons out horizontally or vertically and sizing the panel to fit them.
/// </summary>
public class RadioGroupBuilder
{
    private readonly List<RadioItem> _items = [];
    /// <summary>
    /// An empty group name leaves the panel unnamed.
    /// </summary>
    private string _groupName = "";
    private int _startX = 12;
    private int _startY = 8;
    private bool _horizontal = true;

    public RadioGroupBuilder WithGroupName(string name)
    {
        _groupName = name;
        return this;
    }

    /// <summary>Top-left corner of the group, for the layout it is docked into.</summary>
    public RadioGroupBuilder AtPosition(int x, int y)
    {
        _startX = x;
        _startY = y;
        return this;
    }

    public RadioGroupBuilder Horizontal(bool horizontal = true)
    {
        _horizontal = horizontal;
        return this;
    }

    public RadioGroupBuilder AddOption(string name, string text, bool isDefault = false)
    {
        _items.Add(new RadioItem(name, text, isDefault));
        return this;
    }

    public (AfPanel panel, Dictionary<string, AfRadioButton> radios) Build()
    {
        var panel = new AfPanel
        {
            Name = _groupName,
            BackColor = Color.Transparent,
            Location = new Point(_startX, _startY)
        };

        var radios = new Dictionary<string, AfRadioButton>();
        // Buttons start 3px in and 8px down inside the panel, whatever AtPosition sets for the
        // panel itself.
        int x = 3, y = 8;
        int width = 0, height = 0;

        foreach (var it in _items)
        {
            var rb = new AfRadioButton
            {
                Name = it.Name,
                AutoSize = true,
                Checked = it.IsDefault,
                TabIndex = radios.Count
            };
            // Set Values.Text before measuring: it feeds PreferredSize, which in turn feeds both
            // the next radio's position and the group's size.
            rb.Values.Text = it.Text;

            if (_horizontal)
            {
                rb.Location = new Point(x, y);
                // Horizontal: each button follows the previous one with a 10px gap, and the width
                // ends one gap past the last button. For widths 60 and 80 that gives x = 3, 73,
                // 163.
                x += rb.PreferredSize.Width + 10;
                width = x;
                // The 8px top inset is doubled so the same space shows below the tallest button.
                height = Math.Max(height, rb.PreferredSize.Height + (y * 2));
            }
            else
            {
                rb.Location = new Point(x, y);
                // Vertical: a fixed 26px pitch is used whatever the measured height, so the height
                // is 8 + 26 × count.
                y += 26;
                width = Math.Max(width, rb.PreferredSize.Width + 10);
                // With no options the panel ends up 0 × 0 in either direction.
                height = y;
            }

            panel.Controls.Add(rb);
            radios[it.Name] = rb;  // assign, not Add: duplicate names silently replace, never throw
        }

        panel.Size = new Size(width, height);
        return (panel, radios);
    }

    private record RadioItem(string Name, string Text, bool IsDefault);
}

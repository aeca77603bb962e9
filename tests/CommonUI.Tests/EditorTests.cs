/*
 * Tests AfSqlTextBox, whose first child control is a FastColoredTextBox. The tests drive the
 * wrapper's API and check the inner box directly where the wrapper exposes nothing. The second
 * test raises Ctrl+Space through Control.OnKeyDown by reflection and reads the private
 * autocomplete menu to click a suggestion.
 */
using System.Reflection;
using CommonUI.Components;
using FastColoredTextBoxNS;

namespace CommonUI.Tests;

public class EditorTests
{
    [Fact]
    public void SqlEditorEditsSelectsStylesAndNavigatesItsLines()
    {
        var editor = new AfSqlTextBox();
        using Form host = Ui.Show(editor);
        var box = (FastColoredTextBox)editor.Controls[0];
        int changes = 0;
        editor.EditorTextChanged += (_, _) => changes++;

        editor.Text = "select name\nfrom sys.databases\nwhere 1 = 1";
        Assert.Equal(3, editor.LineCount);
        Assert.Equal("from sys.databases", editor.GetLineText(1));
        Assert.True(changes > 0);

        // A style on a range colours only that range, and clearing it takes it away.
        var warning = new TextStyle(new SolidBrush(Color.Red), null, FontStyle.Bold);
        // The styled range must include absolute offset 18. The first line and its newline take 12
        // characters, so offset 18 falls in the "sys" of the second line.
        editor.ApplyStyle(1, 5, 3, warning);
        box.Select(18, 1);
        Assert.Equal(Color.Red, box.RichTextBox().SelectionColor);
        Assert.True(box.SelectionFont.Bold);
        editor.ClearStyle(warning);
        box.Select(18, 1);
        Assert.NotEqual(Color.Red, box.RichTextBox().SelectionColor);

        // The start is set through the wrapper and the length through the inner box. Offset 7 with
        // length 4 is "name".
        editor.SelectionStart = 7;
        box.SelectionLength = 4;
        Assert.Equal("name", editor.SelectedText);
        // After the replacement the new text is still selected. GetTextBeforeCursor returns
        // everything before the selection start.
        editor.ReplaceSelectedText("database_id");
        Assert.Equal("select database_id\nfrom sys.databases\nwhere 1 = 1", editor.Text);
        Assert.Equal("database_id", editor.SelectedText);
        Assert.Equal("select ", editor.GetTextBeforeCursor());

        // A line past the end goes to the last line, and the cursor lands on that line's first
        // character.
        editor.GoToLine(99);
        Assert.Equal(editor.Text.LastIndexOf('\n') + 1, editor.SelectionStart);
        editor.GoToLine(0);
        Assert.Equal(0, editor.SelectionStart);
    }

    [Fact]
    public void SqlEditorAsksTheHostWithTheQualifiedNameAndPutsThePickInItsPlace()
    {
        var editor = new AfSqlTextBox();
        using Form host = Ui.Show(editor);
        editor.Text = "select * from dbo.Ord";
        editor.SelectionStart = editor.Text.Length;
        AutocompleteEventArgs? asked = null;
        editor.AutocompleteRequested += (_, e) => (asked = e).Suggestions = ["dbo.Orders", "dbo.OrderLines"];

        // Ctrl+Space, as the user presses it in the editor.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(editor.Controls[0], [new KeyEventArgs(Keys.Control | Keys.Space)]);
        // The token includes the schema prefix. The cursor position is 21, the full text length.
        Assert.Equal(("dbo.Ord", 21), (asked!.CurrentToken, asked.CursorPosition));

        var menu = (ToolStripDropDown)typeof(AfSqlTextBox).GetField("_autocompleteMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(editor)!;
        // Clicking a suggestion replaces the whole token dbo.Ord, not only the part after the dot.
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "dbo.OrderLines").PerformClick();
        Assert.Equal("select * from dbo.OrderLines", editor.Text);
        menu.Close();
    }
}

/// <summary>
/// Casting to the RichTextBox base class gives back its SelectionColor, the colour of the selected
/// text run.
/// </summary>
internal static class EditorExtensions
{
    // The editor hides RichTextBox.SelectionColor with its own selection-highlight setting.
    public static RichTextBox RichTextBox(this FastColoredTextBox box) => box;
}

/*
 * Opens the shared modal dialogs through Ui.Drive, which takes the call that shows a dialog and
 * then steps that act on the form on screen, one after another. The test then checks what the call
 * returned. A refusal shows up as a step that presses OK on bad input, followed by a step that
 * finds the same dialog still visible.
 */
using System.Collections.Specialized;
using System.Data;
using Common;
using Common.UtilityDialogs;
using CommonUI.Components;
using CommonUI.UtilityDialogs;
using Desktop.Core.Forms;

namespace CommonUI.Tests;

public class DialogTests
{
    /// <summary>
    /// Each of these dialogs must have exactly one AfButtonOk, or Single fails the test.
    /// </summary>
    private static void ClickOk(Form f) => Ui.All<AfButtonOk>(f).Single().PerformClick();

    [Fact]
    public void MessageDialogReturnsTheButtonPressedAndSaveChangesMapsItsThreeChoices()
    {
        DialogResult answer = Ui.Drive(() => MsgDialog.ShowQuestion("Drop the table?"),
            f => Ui.ButtonLabelled(f, "&No").PerformClick());
        Assert.Equal(DialogResult.No, answer);

        SavePromptResult save = Ui.Drive(() => MsgDialog.ShowSaveChangesDialog(["Query 1", "Query 2"]),
            f =>
            {
                Assert.Equal(new[] { "Query 1", "Query 2" }, Ui.All<AfListBox>(f).Single().Items.Cast<string>());
                Ui.ButtonLabelled(f, "&Save").PerformClick();
            });
        Assert.Equal(SavePromptResult.Save, save);
        // With nothing unsaved, the call returns DontSave without any step to drive a dialog.
        Assert.Equal(SavePromptResult.DontSave, MsgDialog.ShowSaveChangesDialog([]));
    }

    [Fact]
    public void TextDialogRefusesBlankTextAndReturnsItTrimmed()
    {
        // Whitespace-only text counts as blank, so after the first OK the form stays visible. The
        // second OK returns the trimmed text.
        string result = Ui.Drive(() => TextDialog.ShowTextDialog("Name", "New server"),
            f => Ui.Find<AfTextBox>(f, "aaTextBox1").Text = "   ",
            ClickOk,
            f =>
            {
                Assert.True(f.Visible);
                Ui.Find<AfTextBox>(f, "aaTextBox1").Text = "  hello  ";
                ClickOk(f);
            });
        Assert.Equal("hello", result);
        // Cancel makes the dialog return null.
        Assert.Null(Ui.Drive(() => TextDialog.ShowTextDialog("Name", "New server"), f => Ui.All<AfButtonCancel>(f).Single().PerformClick()));
    }

    [Fact]
    public void ScrollTextDialogShowsItsLabelAsTheCueHintAndReturnsTrimmedLines()
    {
        string result = Ui.Drive(() => ScrollTextDialog.ShowTextDialog("Describe the change", "Notes"),
            f =>
            {
                AfTextBox box = Ui.Find<AfTextBox>(f, "aaTextBox1");
                // The cue hint is a Label inside the text box. It shows the prompt while the box
                // is empty and hides once text is entered.
                Label hint = Ui.All<Label>(box).Single();
                Assert.True(hint.Visible);
                Assert.Equal("Describe the change", hint.Text);
                box.Text = " line one\r\nline two \r\n";
                Assert.False(hint.Visible);
                ClickOk(f);
            });
        // Only the outer whitespace is trimmed, including the trailing line break. The inner line
        // break stays.
        Assert.Equal("line one\r\nline two", result);
    }

    [Fact]
    public void PasswordDialogRefusesEmptyAndWeakPasswords()
    {
        // With validateStrength on, an empty password and "abc" are refused. "abcdefgh1" is
        // accepted.
        string result = Ui.Drive(() => PasswordDialog.showPasswordDialog("Vault password", validateStrength: true),
            ClickOk,
            f =>
            {
                Assert.True(f.Visible);
                Ui.Find<AfPassword>(f, "aaPassword1").Text = "abc";
                ClickOk(f);
            },
            f =>
            {
                Assert.True(f.Visible);
                Ui.Find<AfPassword>(f, "aaPassword1").Text = "abcdefgh1";
                ClickOk(f);
            });
        Assert.Equal("abcdefgh1", result);
    }

    [Fact]
    public void SelectFromListReturnsThePickedItems()
    {
        var servers = new List<string> { "alpha", "beta", "gamma" };
        // The error message opens as a form of its own, so a separate step handles it between the
        // two steps on the list dialog.
        string picked = Ui.Drive(() => SelectFromListDialog.SelectOneFromList("Server", servers),
            ClickOk,
            error =>
            {
                // OK with nothing picked is refused with an error message over the list.
                Assert.Contains(Ui.All<Label>(error), l => l.Text == "You must select an item.");
                Ui.ButtonLabelled(error, "&OK").PerformClick();
            },
            f =>
            {
                Ui.All<AfListBox>(f).Single().SelectedIndex = 1;
                ClickOk(f);
            });
        Assert.Equal("beta", picked);

        List<string> several = Ui.Drive(() => SelectFromListDialog.SelectMultipleFromList("Servers", servers),
            f =>
            {
                AfListBox list = Ui.All<AfListBox>(f).Single();
                list.SetSelected(0, true);
                list.SetSelected(2, true);
                ClickOk(f);
            });
        // Several picks come back in list order.
        Assert.Equal(new[] { "alpha", "gamma" }, several);
    }

    [Fact]
    public void ResultSetDialogShowsTheRowsAndTheTreeDialogShowsTheSelectedTable()
    {
        Ui.Drive(() => ResultSetDialog.ShowResultSetDialog("Rows", ["name", "size"], [["master", "6"], ["msdb", "20"]]),
            f =>
            {
                DataGridView grid = Ui.All<DataGridView>(f).Single();
                Assert.Equal("msdb", grid.Rows[1].Cells["name"].Value);
                // The step closes the form itself so that the dialog call returns.
                f.Close();
            });

        var orders = new DataTable();
        orders.Columns.Add("id");
        orders.Rows.Add("7");
        var data = new OrderedDictionary { ["customers"] = new DataTable(), ["orders"] = orders };
        Ui.Drive(() => TreeAndTableDialog.ShowDialog("Tables", data),
            f =>
            {
                AfTreeView tree = Ui.All<AfTreeView>(f).Single();
                // Selecting the second node, orders, binds the grid to a DataView over that same
                // DataTable. The nodes follow the OrderedDictionary's insertion order.
                tree.SelectedNode = tree.Nodes[1];
                DataGridView grid = Ui.All<DataGridView>(f).Single();
                Assert.Same(orders, ((DataView)grid.DataSource).Table);
                f.Close();
            });
    }
}

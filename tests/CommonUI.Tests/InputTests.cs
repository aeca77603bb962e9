/*
 * Covers CommonUI input controls: the formatted report box, the debounced search box, password
 * scoring and generation, the number box's key filter and the context-menu builder. Where a
 * control reacts only to input events, the test calls its protected handler or reads the event's
 * backing field by reflection, so no real keyboard or mouse input is needed.
 */
using System.Reflection;
using CommonUI.Components;
using Krypton.Toolkit;

namespace CommonUI.Tests;

public class InputTests
{
    [Fact]
    public void RichTextReportAppendsFormattedTitlesListsAndSeparators()
    {
        var report = new AfRichTextBox();
        using Form host = Ui.Show(report);
        using var font = new Font(FontFamily.GenericSansSerif, 10);
        report.AppendTitleWithMessage("Server", "alpha", font, Color.DarkBlue);
        report.AppendTitleWithList("Findings", ["no backups", "auto-shrink on"], font, Color.Black, ordered: true);
        report.AppendSeparator();
        report.AppendFormatted("end", Color.Green);
        host.Refresh();

        // A title is followed by a colon, its content and a blank line. Ordered lists number their
        // items, and the separator is 80 dashes on a line of its own.
        string body = "Server: alpha\n\nFindings:\n1. no backups\n2. auto-shrink on\n\n";
        Assert.Equal(body + new string('-', 80) + "\nend", report.Text);
        report.Select(0, 6);
        Assert.True(report.SelectionFont.Bold);
        Assert.Equal(Color.DarkBlue, report.SelectionColor);
        // Offset 8 is where "alpha" starts, and the message after the title is not bold.
        report.Select(8, 5);
        Assert.False(report.SelectionFont.Bold);
        report.Select(report.TextLength - 3, 3);
        Assert.Equal(Color.Green, report.SelectionColor);
        // ChangeTextColor recolours only the current selection, here the first five dashes.
        report.Select(body.Length, 5);
        report.ChangeTextColor(Color.Red);
        Assert.Equal(Color.Red, report.SelectionColor);
    }

    [Fact]
    public void SearchBoxReportsTheTextOnceTypingPausesAndItsClearButtonEmptiesIt()
    {
        var search = new AfSearchBox();
        using Form host = Ui.Show(search);
        var seen = new List<string>();
        search.SearchTextChangedHandler += (_, e) => seen.Add(e.Text);
        Button clear = search.Controls.OfType<Button>().Single();
        Assert.False(clear.Visible);

        search.Text = "mas";
        search.Text = "master";
        // After 200 ms nothing has been reported. After a further 600 ms only the last text,
        // master, is reported, so the two quick changes raise one event.
        Ui.Pump(200);
        Assert.Empty(seen);
        Ui.Pump(600);
        Assert.Equal(new[] { "master" }, seen);
        Assert.True(clear.Visible);

        // The clear button empties the text and hides itself. The empty text is reported once the
        // pause passes.
        clear.PerformClick();
        Assert.Equal("", search.Text);
        Assert.False(clear.Visible);
        Ui.Pump(800);
        Assert.Equal(new[] { "master", "" }, seen);
    }

    [Fact]
    public void PasswordScoreCountsLengthDigitsCaseAndSymbols()
    {
        var password = new AfPassword();
        AfPassword.PasswordScore Score(string text)
        {
            password.Text = text;
            return password.CheckPasswordStrength();
        }

        Assert.Equal(AfPassword.PasswordScore.Blank, Score(""));
        Assert.Equal(AfPassword.PasswordScore.VeryWeak, Score("abc"));
        // Nine lower-case letters and digits score Medium. Adding a capital and a symbol raises
        // the score to VeryStrong.
        Assert.Equal(AfPassword.PasswordScore.Medium, Score("abcdefgh1"));
        Assert.Equal(AfPassword.PasswordScore.VeryStrong, Score("Abcdefgh1!"));
        Assert.Equal('*', password.PasswordChar);

        string generated = AfPassword.GenerateRandomPassword(24);
        Assert.Equal(24, generated.Length);
        // Generated characters are letters, digits, { or |.
        Assert.All(generated, c => Assert.True(char.IsLetterOrDigit(c) || "{|".Contains(c)));
    }

    [Fact]
    public void NumberBoxLetsOnlyDigitsAndALeadingSignThrough()
    {
        var box = new AfNumberBox();
        // A key counts as refused when the protected handler sets Handled.
        MethodInfo keyPress = typeof(AfNumberBox).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)!;
        bool Refused(char c)
        {
            var e = new KeyPressEventArgs(c);
            keyPress.Invoke(box, [e]);
            return e.Handled;
        }

        Assert.False(Refused('7'));
        Assert.True(Refused('x'));
        Assert.True(Refused('*'));
        box.AllowWildcard = true;
        // * passes only once AllowWildcard is on.
        Assert.False(Refused('*'));
        Assert.False(Refused('-'));
        box.Text = "12";
        box.SelectionStart = 1;
        // A minus is accepted only at the start, so with the caret at offset 1 in "12" it is
        // refused.
        Assert.True(Refused('-'));

        box.Text = "-42";
        Assert.Equal(-42, box.TextAsInt);
        // A lone sign is not a number, so TextAsInt is null. Setting it to null empties the text.
        box.Text = "-";
        Assert.Null(box.TextAsInt);
        box.TextAsInt = null;
        Assert.Equal("", box.Text);
        Assert.Null(box.TextAsInt);
    }

    [Fact]
    public void ContextMenuBuilderGroupsItemsBetweenSeparatorsAndHeadings()
    {
        int clicks = 0;
        var menu = new AfContextMenu()
            .AddHeading("Server")
            .AddItem("Connect", (_, _) => clicks++)
            .AddItem("Disconnect", enabled: false);
        AfContextMenuLevel scripts = menu.AddSubMenu("Script as");
        scripts.AddItem("CREATE").AddItem("DROP");
        menu.AddSeparator().AddItem("Properties", tag: 42);

        // Items added between headings and separators are gathered into one
        // KryptonContextMenuItems group. The submenu entry joins the same group as Connect and
        // Disconnect.
        Assert.Collection(menu.Items,
            i => Assert.Equal("Server", Assert.IsType<KryptonContextMenuHeading>(i).Text),
            i => Assert.Equal(new[] { "Connect", "Disconnect", "Script as" }, Texts(i)),
            i => Assert.IsType<KryptonContextMenuSeparator>(i),
            i => Assert.Equal(new[] { "Properties" }, Texts(i)));
        var group = (KryptonContextMenuItems)menu.Items[1];
        var connect = (KryptonContextMenuItem)group.Items[0];
        var submenu = (KryptonContextMenuItem)group.Items[2];
        Assert.False(((KryptonContextMenuItem)group.Items[1]).Enabled);
        Assert.Equal(new[] { "CREATE", "DROP" }, Texts(submenu.Items.Single()));
        Assert.Equal(42, ((KryptonContextMenuItem)((KryptonContextMenuItems)menu.Items[3]).Items[0]).Tag);

        // The Click delegate is read from its private backing field and called directly in place
        // of a user click.
        var click = (EventHandler)typeof(KryptonContextMenuItem).GetField("Click", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(connect)!;
        click(connect, EventArgs.Empty);
        Assert.Equal(1, clicks);

        // After ClearItems the builder can still be used, and the new item starts a fresh group.
        menu.ClearItems();
        menu.AddItem("Refresh");
        Assert.Equal(new[] { "Refresh" }, Texts(menu.Items.Single()));
    }

    /// <summary>
    /// Returns the captions of a group's items. The cast fails if the element is not a
    /// KryptonContextMenuItems.
    /// </summary>
    private static string[] Texts(KryptonContextMenuItemBase group)
        => ((KryptonContextMenuItems)group).Items.Cast<KryptonContextMenuItem>().Select(i => i.Text).ToArray();
}

/*
 * Covers the fluent builders of CommonUI. Each builder collects settings through chained calls and
 * creates its controls in Build, and the tests inspect what Build returns. The table tests also
 * feed objects into the resulting object list. They check that it keeps the selection, inverts
 * rows, and saves and restores its layout as base64-wrapped JSON.
 */
using System.Text;
using BrightIdeasSoftware;
using CommonUI.Components;

namespace CommonUI.Tests;

public class BuilderTests
{
    /// <summary>
    /// A plain row type whose property names are the aspect names the columns bind to.
    /// </summary>
    private sealed class Server(string name, int port)
    {
        public string Name { get; } = name;
        public int Port { get; } = port;
    }

    [Fact]
    public void TableBuilderMakesAnObjectListWithItsColumnsAndToolbar()
    {
        AfButton? refresh = null;
        TableResult table = new TableBuilder()
            .WithName("servers")
            .AddColumn("Server", "Name", 150)
            .AddColumn("Port", "Port", fillsFreeSpace: true)
            .WithToolbar(bar => bar.Controls.Add(refresh = ButtonHelper.Create("refresh", "Refresh")))
            .Build();

        // Rows are assigned after Build. The list reads Name and Port from each Server by the
        // aspect names given to AddColumn.
        table.ListView.Objects = new List<Server> { new("alpha", 1433), new("beta", 5432) };

        Assert.Equal(new[] { "Name", "Port" }, table.Columns.Select(c => c.AspectName));
        Assert.Equal(new Control[] { table.ListView, table.Toolbar! }, table.GetControlsForDocking());
        Assert.Same(refresh, table.Toolbar!.Controls[0]);
        Assert.Equal(2, table.ListView.GetObjectCount());
    }

    [Fact]
    public void ObjectListKeepsTheSelectedRowAndSavesItsLayoutAsJson()
    {
        TableResult table = new TableBuilder().AddColumn("Server", "Name").AddColumn("Port", "Port").Build();
        AfObjectListView list = table.ListView;
        using Form host = Ui.Show(list);
        list.Objects = new List<Server> { new("alpha", 1), new("beta", 2), new("gamma", 3) };
        list.SelectedIndex = 2;
        // The shorter list drops the selected third row. The selection moves to beta, the last
        // remaining row, instead of being cleared.
        list.Objects = new List<Server> { new("alpha", 1), new("beta", 2) };
        Assert.Equal("beta", list.GetSelectedObjectList<Server>().Single().Name);

        // Invert selects exactly the rows that were not selected, which here is only alpha.
        list.SelectRows(AfDataListView.SelectMode.Invert);
        Assert.Equal(new[] { "alpha" }, list.GetSelectedObjectList<Server>().Select(s => s.Name));

        list.PrimarySortColumn = table.Columns[1];
        string state = list.SaveStateString();
        // The saved state is base64 of UTF-8 JSON. It names the sort column by aspect name and
        // keys each column's entry by its aspect name.
        string json = Encoding.UTF8.GetString(Convert.FromBase64String(state));
        Assert.Contains("\"SortColumnAspectName\":\"Port\"", json);
        Assert.Contains("\"Name\":{\"Item1\":true,\"Item2\":0", json);
        Assert.True(list.RestoreState(Convert.FromBase64String(state)));
        // RestoreState returns false for bytes that are not JSON and for an empty array.
        Assert.False(list.RestoreState(Encoding.UTF8.GetBytes("not json")));
        Assert.False(list.RestoreState([]));
    }

    [Fact]
    public void SettingsCheckboxAndRadioBuildersLayOutTheirRows()
    {
        AfGroupBox settings = new SettingsRowBuilder()
            .WithTitle("Connection")
            .AddTextBox("Server", "server")
            .AddComboBox("Mode", "mode", ["fast", "safe"], "How the check runs")
            .Build();
        Assert.Equal("Connection", settings.Text);
        Control server = settings.Panel.Controls["server"];
        var mode = (AfComboBox)settings.Panel.Controls["mode"];
        Assert.IsType<AfTextBox>(server);
        // Rows stack downward in the order they were added.
        Assert.True(mode.Top > server.Top);
        Assert.Equal(new[] { "fast", "safe" }, mode.Items.Cast<string>());
        // The optional fourth AddComboBox argument becomes a wrapping label in the same panel.
        Assert.Contains(settings.Panel.Controls.OfType<AfWrapLabel>(), l => l.Text == "How the check runs");

        (AfGroupBox group, Dictionary<string, AfCheckBox> boxes) = new CheckboxGroupBuilder()
            .WithTitle("Include")
            .AddCheckbox("logins", "Logins")
            .AddCheckbox("jobs", "Agent jobs")
            .Build();
        Assert.Equal("Agent jobs", boxes["jobs"].Text);
        // Checkboxes are placed in the group's inner panel, not directly in the group box.
        Assert.Same(group.Panel, boxes["jobs"].Parent);

        (AfPanel panel, Dictionary<string, AfRadioButton> radios) = new RadioGroupBuilder()
            .Horizontal()
            .AddOption("all", "All servers", isDefault: true)
            .AddOption("one", "This server")
            .Build();
        Assert.True(radios["all"].Checked);
        Assert.False(radios["one"].Checked);
        // Horizontal puts the options side by side on one row, and isDefault checks only that
        // option.
        Assert.True(radios["one"].Left > radios["all"].Left);
        Assert.Equal(radios["all"].Top, radios["one"].Top);
        Assert.Equal(2, panel.Controls.Count);
    }

    [Fact]
    public void ButtonHelperMakesSizedButtonsThatRunTheirHandler()
    {
        int clicks = 0;
        AfButton button = ButtonHelper.Create("export", "Export", (_, _) => clicks++);
        AfButton wide = ButtonHelper.CreateWide("compare", "Compare");
        button.PerformClick();
        Assert.Equal(1, clicks);
        Assert.Equal(("export", "Export"), (button.Name, button.Text));
        // Create sets the 125x25 minimum size and CreateWide the 200x25 one.
        Assert.Equal(AfButtonSize.BUTTON_125X25.ToSize(), button.MinimumSize);
        Assert.Equal(AfButtonSize.BUTTON_200X25.ToSize(), wide.MinimumSize);
    }
}

/*
 * Chained calls collect list-view settings and column definitions, and nothing is created until
 * Build runs, so the setters can be called in any order. Build then creates an AfObjectListView in
 * details view, with multi-select on and selection kept visible when unfocused. It also creates
 * the columns in the order they were added. If a toolbar callback was set, Build adds a
 * top-docked, auto-sizing flow panel and passes it to that callback to fill. Each Build call
 * creates new controls from the current settings and runs the toolbar callback again. The result
 * bundles the list view, its columns and the optional toolbar.
 */
using System.Windows.Forms;
using BrightIdeasSoftware;
using CommonUI.Utility;

namespace CommonUI.Components;

/// <summary>
/// Fluent builder for an <see cref="AfObjectListView"/> in details view, with its columns
/// and an optional toolbar docked above it.
/// </summary>
public class TableBuilder
{
    /// <summary>
    /// Column definitions in insertion order; Build turns each one into a single OLVColumn.
    /// </summary>
    private readonly List<ColumnDef> _columns = [];
    private string _name = "listView";
    private string _watermark = "No items";
    private bool _fullRowSelect = true;
    private bool _maintainRowSelection = true;
    private bool _useCheckboxes;
    private DockStyle _dock = DockStyle.Fill;
    /// <summary>
    /// Null means Build creates no toolbar and TableResult.Toolbar stays null.
    /// </summary>
    private Action<AfFlowLayoutPanel>? _toolbarBuilder;

    public TableBuilder WithName(string name)
    {
        _name = name;
        return this;
    }

    public TableBuilder WithWatermark( string text)
    {
        _watermark = text;
        return this;
    }

    public TableBuilder WithCheckboxes(bool enabled = true)
    {
        _useCheckboxes = enabled;
        return this;
    }

    public TableBuilder WithFullRowSelect(bool enabled = true)
    {
        _fullRowSelect = enabled;
        return this;
    }

    public TableBuilder WithMaintainRowSelection(bool enabled = true)
    {
        _maintainRowSelection = enabled;
        return this;
    }

    public TableBuilder WithDock(DockStyle dock)
    {
        _dock = dock;
        return this;
    }

    /// <summary>
    /// Width is the initial column width. fillsFreeSpace lets ObjectListView stretch this column
    /// into the list's leftover width.
    /// </summary>
    public TableBuilder AddColumn(string text, string aspectName, int width = 100, bool fillsFreeSpace = false)
    {
        _columns.Add(new ColumnDef( text, aspectName, width, fillsFreeSpace, IsCheckbox: false));
        return this;
    }

    /// <summary>
    /// Adds a column that shows a checkbox in each cell; such a column never fills free space.
    /// </summary>
    public TableBuilder AddCheckboxColumn(string text, string aspectName, int width = 80)
    {
        _columns.Add(new ColumnDef( text, aspectName, width, false, IsCheckbox: true ));
        return this;
    }

    public TableBuilder WithToolbar(Action<AfFlowLayoutPanel> builder)
    {
        _toolbarBuilder = builder;
        return this;
    }

    public TableResult Build()
    {
        var listView = new AfObjectListView
        {
            Name = _name,
            WaterMarkText = _watermark,
            Dock = _dock,
            FullRowSelect = _fullRowSelect,
            MaintainRowSelection = _maintainRowSelection,
            CheckBoxes = _useCheckboxes,
            HeaderWordWrap = true,
            View = View.Details,
            HideSelection = false,
            MultiSelect = true,
            // Without this, ListView.CheckBoxes swaps StateImageList for its own built-in one
            // (AFTER our handler runs), wiping our tri-state images.
            UseCompatibleStateImageBehavior = false
        };

        // The list is handed back through TableResult, so callers can reach the columns directly
        // in the order they were added.
        var columns = new List<OLVColumn>();
        foreach (var col in _columns)
        {
            var column = new OLVColumn
            {
                Text = col.Text,
                AspectName = col.AspectName,
                Width = col.Width,
                FillsFreeSpace = col.FillsFreeSpace,
                CheckBoxes = col.IsCheckbox,
            };
            columns.Add(column);
            // Each column goes into both collections: AllColumns is ObjectListView's full column
            // set and Columns is what the header shows. With both, the column is part of the model
            // and visible at once.
            listView.AllColumns.Add(column);
            listView.Columns.Add(column);
        }

        AfFlowLayoutPanel? toolbar = null;
        if (_toolbarBuilder != null)
        {
            toolbar = new AfFlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding( 0, 11, 0, 0 )
            };
            // The callback receives the panel after its dock, sizing and 11-pixel top padding are
            // set. A callback that adds nothing still produces an empty toolbar.
            _toolbarBuilder(toolbar);
        }

        return new TableResult(listView, columns, toolbar);
    }

    private record ColumnDef(string Text, string AspectName, int Width, bool FillsFreeSpace, bool IsCheckbox);
}

/*
 * Holds what TableBuilder.Build produces. GetControlsForDocking yields the list view first and
 * then the toolbar, skipping the toolbar when it is null.
 */
using System.Windows.Forms;
using BrightIdeasSoftware;

namespace CommonUI.Components;

public class TableResult
{
    public AfObjectListView ListView { get; }
    public List<OLVColumn> Columns { get; }
    public AfFlowLayoutPanel? Toolbar { get; }

    public TableResult(AfObjectListView listView, List<OLVColumn> columns, AfFlowLayoutPanel? toolbar)
    {
        ListView = listView;
        Columns = columns;
        Toolbar = toolbar;
    }

    public IEnumerable<Control> GetControlsForDocking()
    {
        yield return ListView;
        if (Toolbar != null)
            yield return Toolbar;
    }
}

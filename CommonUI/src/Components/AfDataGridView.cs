using System.ComponentModel;
using System.Windows.Forms;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Custom data grid view object to minimize subsequent effort.
/// </summary>
public class AfDataGridView : KryptonDataGridView
{
    private IContainer components = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="AfDataGridView" /> class.
    /// Constructor.
    /// </summary>
    public AfDataGridView()
    {
        InitializeComponent();

        // Rows are only added, deleted or edited from code; users cannot add, delete, reorder
        // columns or start an edit themselves.
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToOrderColumns = false;
        EditMode = DataGridViewEditMode.EditProgrammatically;

        // Double buffering cuts flicker when large grids repaint during scrolling.
        DoubleBuffered = true;
    }

    protected override void Dispose(bool disposing)
    {
        // components is created in InitializeComponent, so it is normally set; the null check only
        // covers disposal after a failed construction.
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
    }
}

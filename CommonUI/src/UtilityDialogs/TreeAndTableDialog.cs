/*
 * Modal dialog that shows each ordered-dictionary entry as a tree node and, when the selected
 * node's value is a DataTable, shows that table's default view in the grid beside the tree. The
 * static ShowDialog fills the tree in dictionary order, shows the dialog, and disposes it once it
 * closes.
 */
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using CommonUI.Components;
using CommonUI.Misc;
using OrderedDictionary = System.Collections.Specialized.OrderedDictionary;
using static System.Console;


namespace CommonUI.UtilityDialogs;

public class TreeAndTableDialog : AfDialog
{
    private OrderedDictionary data;

    private IContainer components;

    private SplitContainer splitContainer1;
    private AfTreeView aaTreeView1;
    private DataGridView dataGridView1;
    private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
    private AfButtonCancel aaButtonCancel1;

    public TreeAndTableDialog()
    {
        InitializeComponent();
    }

    public static void ShowDialog(string title, OrderedDictionary data)
    {
        using (var dialog = new TreeAndTableDialog())
        {
            dialog.data = data;
            dialog.Text = title;
            // Populate the tree view with data from the dictionary
            

            foreach (DictionaryEntry entry in data)
            {
                // A null key string becomes an empty node label, and the entry's value is kept as
                // the node's user object, which is read back on selection.
                AfTreeNode node = new AfTreeNode(entry.Key.ToString() ?? string.Empty, entry.Value);
                dialog.aaTreeView1.Nodes.Add(node);
            }

            // Blocks until the dialog closes; the Close button carries DialogResult.Cancel.
            dialog.ShowDialog();
        }
    }

    /// <summary>
    /// Selecting a node whose value isn't a DataTable leaves the grid's previous source in place.
    /// </summary>
    private void aaTreeView1_AfterSelect(object sender, TreeViewEventArgs e)
    {
        AfTreeNode? selectedNode = aaTreeView1.SelectedAfNode;
        if (selectedNode == null)
        {
            return;
        }

        // Handle the selection change and populate the data grid view
        WriteLine($"Selected {selectedNode.Text} value {selectedNode.UserObject?.ToString()}");
        // Show the selected node's table in dataGridView1
        if (selectedNode.UserObject is DataTable tableData)
            dataGridView1.DataSource = tableData.DefaultView;



    }





    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        splitContainer1 = new SplitContainer();
        aaTreeView1 = new AfTreeView();
        dataGridView1 = new DataGridView();
        flowLayoutPanel1 = new AfFlowLayoutPanel();
        aaButtonCancel1 = new AfButtonCancel();
        ((ISupportInitialize)splitContainer1).BeginInit();
        splitContainer1.Panel1.SuspendLayout();
        splitContainer1.Panel2.SuspendLayout();
        splitContainer1.SuspendLayout();
        ((ISupportInitialize)dataGridView1).BeginInit();
        flowLayoutPanel1.SuspendLayout();
        SuspendLayout();

        // 
        // splitContainer1
        // 
        splitContainer1.Dock = DockStyle.Fill;
        splitContainer1.Location = new Point(0, 0);
        splitContainer1.Name = "splitContainer1";
        // 
        // splitContainer1.Panel1
        // 
        splitContainer1.Panel1.Controls.Add(aaTreeView1);
        // 
        // splitContainer1.Panel2
        // 
        splitContainer1.Panel2.Controls.Add(dataGridView1);
        splitContainer1.Size = new Size(758, 264);
        splitContainer1.SplitterDistance = 150;
        splitContainer1.TabIndex = 0;
        // 
        // aaTreeView1
        // 
        aaTreeView1.CheckBoxesTriState = false;
        aaTreeView1.CheckBoxesTriStateAuto = false;
        aaTreeView1.Dock = DockStyle.Fill;
        aaTreeView1.HideSelection = false;
        aaTreeView1.Location = new Point(0, 0);
        aaTreeView1.Name = "aaTreeView1";
        aaTreeView1.SelectedAfNode = null;
        aaTreeView1.Size = new Size(150, 264);
        aaTreeView1.TabIndex = 0;
        aaTreeView1.WaterMarkText = "";
        aaTreeView1.AfterSelect += aaTreeView1_AfterSelect;
        // 
        // dataGridView1
        // 
        dataGridView1.AllowUserToAddRows = false;
        dataGridView1.AllowUserToDeleteRows = false;
        dataGridView1.AllowUserToResizeRows = false;
        dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dataGridView1.BackgroundColor = SystemColors.Window;
        dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dataGridView1.Dock = DockStyle.Fill;
        dataGridView1.EditMode = DataGridViewEditMode.EditProgrammatically;
        dataGridView1.Location = new Point(0, 0);
        dataGridView1.Name = "dataGridView1";
        dataGridView1.RowHeadersVisible = false;
        dataGridView1.SelectionMode = DataGridViewSelectionMode.CellSelect;
        dataGridView1.Size = new Size(604, 264);
        dataGridView1.TabIndex = 1;
        // 
        // flowLayoutPanel1
        // 
        flowLayoutPanel1.AutoSize = true;
        flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        flowLayoutPanel1.Controls.Add(aaButtonCancel1);

        flowLayoutPanel1.Dock = DockStyle.Bottom;
        flowLayoutPanel1.Location = new Point(0, 264);
        flowLayoutPanel1.Name = "flowLayoutPanel1";
        flowLayoutPanel1.RightToLeft = RightToLeft.Yes;
        flowLayoutPanel1.Size = new Size(758, 31);
        flowLayoutPanel1.TabIndex = 1;

        // 
        // aaButtonCancel1
        // 
        aaButtonCancel1.DialogResult = DialogResult.Cancel;
        aaButtonCancel1.Location = new Point(654, 3);
        aaButtonCancel1.Name = "aaButtonCancel1";
        aaButtonCancel1.TabIndex = 0;
        aaButtonCancel1.Text = "&Close";


        // 
        // AfTreeAndTableDialog
        // 
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(758, 295);
        Controls.Add(splitContainer1);
        Controls.Add(flowLayoutPanel1);
        Name = "AfTreeAndTableDialog";
        Text = "AfDatabasePropertiesDialog";
        splitContainer1.Panel1.ResumeLayout(false);
        splitContainer1.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainer1).EndInit();
        splitContainer1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dataGridView1).EndInit();
        flowLayoutPanel1.ResumeLayout(false);
        flowLayoutPanel1.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}

/*
 * Shows a table of values in a modal dialog with a grid and a Close button. Callers either pass a
 * ready DataTable, or a title, column names and string rows, which the second overload turns into
 * a string-typed DataTable and hands to the first. The table is kept in a field and bound to the
 * grid once the form loads, so it must be set before the dialog is shown. Grid data errors for
 * byte-array cells are ignored and all others are logged.
 */
using CommonUI.Components;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Alvavan.Shared.Logging;

namespace CommonUI.UtilityDialogs
{
    public class ResultSetDialog : AfDialog
    {
        public ResultSetDialog()
        {
            this.InitializeComponent();
        }

        private DataTable resultSet;

        /// <summary>
        /// Binds whatever table was stored before showing; a null field leaves the grid empty.
        /// </summary>
        protected override void FormLoaded()
        {
            this.dataGridView1.DataSource = this.resultSet;
        }

        public static void ShowResultSetDialog(DataTable resultSet, string title)
        {
            // ShowDialog blocks until the dialog closes, and the using block then disposes the
            // dialog.
            using (ResultSetDialog ard = new ResultSetDialog())
            {
                // Set before ShowDialog, because FormLoaded reads this field during loading.
                ard.resultSet = resultSet;
                ard.Text = title;
                ard.ShowDialog();
            }
        }

        /// <summary>
        /// Example: columns {"Id","Name"} and one row {"1","a"} give colCount 2 and one row with
        /// Id=1 and Name=a. With no rows the table has only the headers from columns.
        /// </summary>
        public static void ShowResultSetDialog(string title, string[] columns, List<string[]> data)
        {
            // The column count comes from the first data row when rows exist; every row and the
            // columns array must then have at least that many entries, or indexing throws.
            int colCount = data.Count > 0 ? data.First().GetLength(0) : columns.Length;
            int rowCount = data.Count;
            
            DataTable rs = new DataTable();

            for (int i=0; i<colCount; i++)
            {
                DataColumn dc = new DataColumn();
                // Every column is typed as string, so the grid shows the values as text.
                dc.DataType = System.Type.GetType("System.String");
                dc.ColumnName = columns[i];
                rs.Columns.Add(dc);
            }

            for (int i=0; i<rowCount; i++)
            {
                DataRow row = rs.NewRow();
                string[] rowData = data[i];
                for (int j = 0; j < colCount; j++)
                {
                    string colName = columns[j];
                    // Cells are set by column name, so duplicate names in columns make later
                    // values overwrite earlier ones in the same cell.
                    row[colName] = rowData[j];
                }
                rs.Rows.Add(row);
            }

            ShowResultSetDialog( rs, title);
        }

        private void dataGridView1_DataError(object sender, 
            DataGridViewDataErrorEventArgs e)
        {
            // The lookup uses the grid's row and column indexes against the table, which holds
            // only while the grid is unsorted and matches the table's column order.
            var val = this.resultSet?.Rows[e.RowIndex][e.ColumnIndex];
            // Byte-array cells cannot be drawn by the grid; these errors are expected and skipped
            // without logging.
            if (val is byte[])
            {
                return;
            }
            else
            {
                // When resultSet is null, val is null and the message ends without a type name.
                SharedLogger.LogError("DataGridView doesn't support values of type " + val?.GetType());
                SharedLogger.LogException(e.Exception, true);
            }
        }

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flowLayoutPanel1;
        private AfButtonCancel aaButtonCancel1;
        private DataGridView dataGridView1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flowLayoutPanel1 = new AfFlowLayoutPanel();
            this.aaButtonCancel1 = new AfButtonCancel();
            this.dataGridView1 = new DataGridView();
            this.flowLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dataGridView1).BeginInit();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.aaButtonCancel1);
            this.flowLayoutPanel1.Dock = DockStyle.Bottom;
            this.flowLayoutPanel1.FlowDirection = FlowDirection.RightToLeft;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 401);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(662, 29);
            this.flowLayoutPanel1.TabIndex = 0;
            // 
            // aaButtonCancel1
            // 
            this.aaButtonCancel1.DialogResult = DialogResult.Cancel;
            this.aaButtonCancel1.Location = new System.Drawing.Point(560, 3);
            this.aaButtonCancel1.Name = "aaButtonCancel1";
            this.aaButtonCancel1.TabIndex = 0;
            this.aaButtonCancel1.Text = "&Close";
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(662, 401);
            this.dataGridView1.TabIndex = 1;
            this.dataGridView1.DataError += new DataGridViewDataErrorEventHandler(this.dataGridView1_DataError);
            // 
            // ResultSetDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(662, 430);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Name = "AfResultSetDialog";
            this.Text = "AfResultSetDialog";
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.dataGridView1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

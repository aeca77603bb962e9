namespace Desktop.Core.Forms
{
    partial class SelectFromListDialog
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.afListBox = new CommonUI.Components.AfListBox();
            this.flowLayoutPanel1 = new CommonUI.Components.AfFlowLayoutPanel();
            this.aaButtonCancel1 = new CommonUI.Components.AfButtonCancel();
            this.aaButtonOk1 = new CommonUI.Components.AfButtonOk();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // afListBox
            // 
            this.afListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.afListBox.FormattingEnabled = true;
            this.afListBox.Location = new System.Drawing.Point(0, 0);
            this.afListBox.Name = "afListBox";
            this.afListBox.Size = new System.Drawing.Size(345, 367);
            this.afListBox.TabIndex = 0;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
            this.flowLayoutPanel1.Controls.Add(this.aaButtonCancel1);
            this.flowLayoutPanel1.Controls.Add(this.aaButtonOk1);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 367);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.flowLayoutPanel1.Size = new System.Drawing.Size(345, 31);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // aaButtonCancel1
            // 
            this.aaButtonCancel1.AutoSize = false;
            this.aaButtonCancel1.ButtonSize = CommonUI.Components.AfButtonSize.NONE;
            this.aaButtonCancel1.ButtonStyle = Krypton.Toolkit.ButtonStyle.Command;
            this.aaButtonCancel1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.aaButtonCancel1.Location = new System.Drawing.Point(292, 3);
            this.aaButtonCancel1.MinimumSize = new System.Drawing.Size(50, 25);
            this.aaButtonCancel1.Name = "aaButtonCancel1";
            this.aaButtonCancel1.Size = new System.Drawing.Size(50, 25);
            this.aaButtonCancel1.TabIndex = 1;
            this.aaButtonCancel1.Values.Text = "&Cancel";
            // 
            // aaButtonOk1
            // 
            this.aaButtonOk1.AutoSize = false;
            this.aaButtonOk1.ButtonSize = CommonUI.Components.AfButtonSize.NONE;
            this.aaButtonOk1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.aaButtonOk1.Location = new System.Drawing.Point(236, 3);
            this.aaButtonOk1.MinimumSize = new System.Drawing.Size(50, 25);
            this.aaButtonOk1.Name = "aaButtonOk1";
            this.aaButtonOk1.Size = new System.Drawing.Size(50, 25);
            this.aaButtonOk1.TabIndex = 0;
            this.aaButtonOk1.Values.Text = "&Ok";
            // 
            // SelectFromListDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(345, 398);
            this.Controls.Add(this.afListBox);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Name = "SelectFromListDialog";
            this.Text = "AfSelectFromListDialog";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AfSelectFromListDialog_FormClosing);
            this.Load += new System.EventHandler(this.AfSelectFromListDialog_Load);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private CommonUI.Components.AfListBox afListBox;
        private CommonUI.Components.AfButtonOk aaButtonOk1;
        private CommonUI.Components.AfButtonCancel aaButtonCancel1;
        private CommonUI.Components.AfFlowLayoutPanel flowLayoutPanel1;
    }
}

namespace Common
{
    partial class TextDialog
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
            this.components = new System.ComponentModel.Container();
            this.aaButtonCancel1 = new CommonUI.Components.AfButtonCancel();
            this.aaButtonOk1 = new CommonUI.Components.AfButtonOk();
            this.aaTextBox1 = new CommonUI.Components.AfTextBox();
            this.aaLabel1 = new CommonUI.Components.AfLabel();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.afFlowLayoutPanel1 = new CommonUI.Components.AfFlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.afFlowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // aaButtonCancel1
            // 
            this.aaButtonCancel1.AutoSize = false;
            this.aaButtonCancel1.ButtonSize = CommonUI.Components.AfButtonSize.NONE;
            this.aaButtonCancel1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.aaButtonCancel1.Location = new System.Drawing.Point(280, 3);
            this.aaButtonCancel1.MinimumSize = new System.Drawing.Size(50, 25);
            this.aaButtonCancel1.Name = "aaButtonCancel1";
            this.aaButtonCancel1.Size = new System.Drawing.Size(50, 25);
            this.aaButtonCancel1.TabIndex = 3;
            this.aaButtonCancel1.Values.Text = "&Cancel";
            // 
            // aaButtonOk1
            // 
            this.aaButtonOk1.AutoSize = false;
            this.aaButtonOk1.ButtonSize = CommonUI.Components.AfButtonSize.NONE;
            this.aaButtonOk1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.aaButtonOk1.Location = new System.Drawing.Point(224, 3);
            this.aaButtonOk1.MinimumSize = new System.Drawing.Size(50, 25);
            this.aaButtonOk1.Name = "aaButtonOk1";
            this.aaButtonOk1.Size = new System.Drawing.Size(50, 25);
            this.aaButtonOk1.TabIndex = 2;
            this.aaButtonOk1.Values.Text = "&Ok";
            // 
            // aaTextBox1
            // 
            this.aaTextBox1.Location = new System.Drawing.Point(111, 12);
            this.aaTextBox1.Name = "aaTextBox1";
            this.aaTextBox1.Size = new System.Drawing.Size(186, 23);
            this.aaTextBox1.TabIndex = 1;
            // 
            // aaLabel1
            // 
            this.aaLabel1.Location = new System.Drawing.Point(12, 12);
            this.aaLabel1.Name = "aaLabel1";
            this.aaLabel1.Size = new System.Drawing.Size(33, 20);
            this.aaLabel1.TabIndex = -1;
            this.aaLabel1.Values.Text = "Text";
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // afFlowLayoutPanel1
            // 
            this.afFlowLayoutPanel1.AutoSize = true;
            this.afFlowLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
            this.afFlowLayoutPanel1.Controls.Add(this.aaButtonCancel1);
            this.afFlowLayoutPanel1.Controls.Add(this.aaButtonOk1);
            this.afFlowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.afFlowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.afFlowLayoutPanel1.Location = new System.Drawing.Point(0, 48);
            this.afFlowLayoutPanel1.Name = "afFlowLayoutPanel1";
            this.afFlowLayoutPanel1.Size = new System.Drawing.Size(333, 31);
            this.afFlowLayoutPanel1.TabIndex = 5;
            // 
            // TextDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(333, 79);
            this.Controls.Add(this.afFlowLayoutPanel1);
            this.Controls.Add(this.aaTextBox1);
            this.Controls.Add(this.aaLabel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "TextDialog";
            this.Text = "Title";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TextDialog_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.afFlowLayoutPanel1.ResumeLayout(false);
            this.afFlowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private CommonUI.Components.AfLabel aaLabel1;
        private CommonUI.Components.AfTextBox aaTextBox1;
        private CommonUI.Components.AfButtonOk aaButtonOk1;
        private CommonUI.Components.AfButtonCancel aaButtonCancel1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private CommonUI.Components.AfFlowLayoutPanel afFlowLayoutPanel1;
    }
}

namespace Common
{
    partial class PasswordDialog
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
            this.aaLabel1 = new CommonUI.Components.AfLabel();
            this.aaPassword1 = new CommonUI.Components.AfPassword();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            this.aaButtonOk1 = new CommonUI.Components.AfButtonOk();
            this.aaButtonCancel1 = new CommonUI.Components.AfButtonCancel();
            this.flowLayoutPanel1 = new CommonUI.Components.AfFlowLayoutPanel();
            this.aaCheckBox1 = new CommonUI.Components.AfCheckBox();
            this.aaLabelStrength = new CommonUI.Components.AfLabel();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // aaLabel1
            // 
            this.aaLabel1.AutoSize = true;
            this.aaLabel1.Location = new System.Drawing.Point(12, 15);
            this.aaLabel1.Name = "aaLabel1";
            this.aaLabel1.Size = new System.Drawing.Size(53, 13);
            this.aaLabel1.TabIndex = -1;
            this.aaLabel1.Text = "Password";
            // 
            // aaPassword1
            // 
            this.aaPassword1.Location = new System.Drawing.Point(71, 12);
            this.aaPassword1.Name = "aaPassword1";
            this.aaPassword1.PasswordChar = '*';
            this.aaPassword1.Size = new System.Drawing.Size(205, 20);
            this.aaPassword1.TabIndex = 5;
            this.aaPassword1.TextChanged += new System.EventHandler(this.aaPassword1_TextChanged);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // aaButtonOk1
            // 
            this.aaButtonOk1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.aaButtonOk1.Location = new System.Drawing.Point(143, 3);
            this.aaButtonOk1.Name = "aaButtonOk1";
            this.aaButtonOk1.TabIndex = 6;
            this.aaButtonOk1.Text = "&Ok";
            // 
            // aaButtonCancel1
            // 
            this.aaButtonCancel1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.aaButtonCancel1.Location = new System.Drawing.Point(224, 3);
            this.aaButtonCancel1.Name = "aaButtonCancel1";
            this.aaButtonCancel1.TabIndex = 7;
            this.aaButtonCancel1.Text = "&Cancel";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.aaButtonCancel1);
            this.flowLayoutPanel1.Controls.Add(this.aaButtonOk1);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 64);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.flowLayoutPanel1.Size = new System.Drawing.Size(302, 29);
            this.flowLayoutPanel1.TabIndex = 9;
            // 
            // aaCheckBox1
            // 
            this.aaCheckBox1.AutoSize = true;
            this.aaCheckBox1.Location = new System.Drawing.Point(71, 38);
            this.aaCheckBox1.Name = "aaCheckBox1";
            this.aaCheckBox1.Size = new System.Drawing.Size(60, 17);
            this.aaCheckBox1.TabIndex = 10;
            this.aaCheckBox1.Text = "Reveal";
            this.aaCheckBox1.CheckedChanged += new System.EventHandler(this.aaCheckBox1_CheckedChanged);
            // 
            // aaLabelStrength
            // 
            this.aaLabelStrength.AutoSize = true;
            this.aaLabelStrength.Location = new System.Drawing.Point(225, 39);
            this.aaLabelStrength.Name = "aaLabelStrength";
            this.aaLabelStrength.Size = new System.Drawing.Size(51, 13);
            this.aaLabelStrength.TabIndex = -1;
            this.aaLabelStrength.Text = "aaLabel2";
            // 
            // PasswordDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(302, 93);
            this.Controls.Add(this.aaLabelStrength);
            this.Controls.Add(this.aaCheckBox1);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.aaPassword1);
            this.Controls.Add(this.aaLabel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "AfPasswordDialog";
            this.Text = "Password";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PasswordDialog_FormClosing);
            this.Load += new System.EventHandler(this.AfPasswordDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private CommonUI.Components.AfLabel aaLabel1;
        private CommonUI.Components.AfPassword aaPassword1;
        private System.Windows.Forms.ErrorProvider errorProvider1;
        private CommonUI.Components.AfButtonCancel aaButtonCancel1;
        private CommonUI.Components.AfButtonOk aaButtonOk1;
        private CommonUI.Components.AfCheckBox aaCheckBox1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private CommonUI.Components.AfLabel aaLabelStrength;
    }
}

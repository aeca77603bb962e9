/*
 * Modal prompt for multiline text. ShowTextDialog shows the label as a cue hint over any default
 * text and returns the entered text on OK, or null otherwise. On OK, the closing handler trims the
 * text and refuses to close while it is blank.
 */
using CommonUI.Components;
using System;
using System.Windows.Forms;

namespace CommonUI.UtilityDialogs
{
    public class ScrollTextDialog : AfDialog
    {
        public ScrollTextDialog()
        {
            this.InitializeComponent();

            // Enter and Escape act through these buttons, whose DialogResult values close the
            // dialog as OK or Cancel.
            this.AcceptButton = this.aaButtonOk1;
            this.CancelButton = this.aaButtonCancel1;
        }

        public static string ShowTextDialog(string label, string title)
        {
            return ShowTextDialog(label, title, "");
        }

        public static string ShowTextDialog(string label, string title, string defaultText)
        {
            using (ScrollTextDialog td = new ScrollTextDialog())
            {
                td.Text = title;
                td.aaTextBox1.CueHint.CueHintText = label;
                td.aaTextBox1.Text = defaultText;
                if (td.ShowDialog() == DialogResult.OK)
                {
                    // By this point the closing handler has already trimmed the text.
                    return td.aaTextBox1.Text;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Runs on every close, but only an OK result is checked, so Cancel or the close box always
        /// closes. "  hi " comes back as "hi", while "   " keeps the dialog open with an error.
        /// </summary>
        private void TextDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                this.errorProvider1.Clear();
                string t = this.aaTextBox1.Text;
                this.aaTextBox1.Text = t.Trim();
                if (t.Trim().Length == 0)
                {
                    this.errorProvider1.SetError(this.aaTextBox1, "You must enter some text");
                    e.Cancel = true;
                }
            }
        }

        private System.ComponentModel.IContainer components;
        private AfTextBox aaTextBox1;
        private AfButtonOk aaButtonOk1;
        private AfButtonCancel aaButtonCancel1;
        private ErrorProvider errorProvider1;
        private FlowLayoutPanel flowLayoutPanel1;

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
            this.components = new System.ComponentModel.Container();
            this.aaButtonCancel1 = new AfButtonCancel();
            this.aaButtonOk1 = new AfButtonOk();
            this.aaTextBox1 = new AfTextBox();
            this.errorProvider1 = new ErrorProvider(this.components);
            this.flowLayoutPanel1 = new AfFlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)this.errorProvider1).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // aaButtonCancel1
            // 
            this.aaButtonCancel1.DialogResult = DialogResult.Cancel;
            this.aaButtonCancel1.Location = new System.Drawing.Point(368, 3);
            this.aaButtonCancel1.Name = "aaButtonCancel1";
            this.aaButtonCancel1.TabIndex = 3;
            this.aaButtonCancel1.Text = "&Cancel";
            // 
            // aaButtonOk1
            // 
            this.aaButtonOk1.DialogResult = DialogResult.OK;
            this.aaButtonOk1.Location = new System.Drawing.Point(287, 3);
            this.aaButtonOk1.Name = "aaButtonOk1";
            this.aaButtonOk1.TabIndex = 2;
            this.aaButtonOk1.Text = "&Ok";
            // 
            // aaTextBox1
            // 
            this.aaTextBox1.Dock = DockStyle.Fill;
            this.aaTextBox1.Location = new System.Drawing.Point(0, 0);
            this.aaTextBox1.Multiline = true;
            this.aaTextBox1.Name = "aaTextBox1";
            this.aaTextBox1.ScrollBars = ScrollBars.Vertical;
            this.aaTextBox1.Size = new System.Drawing.Size(446, 102);
            this.aaTextBox1.TabIndex = 1;
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.aaButtonCancel1);
            this.flowLayoutPanel1.Controls.Add(this.aaButtonOk1);
            this.flowLayoutPanel1.Dock = DockStyle.Bottom;
            this.flowLayoutPanel1.FlowDirection = FlowDirection.RightToLeft;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(0, 102);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(446, 31);
            this.flowLayoutPanel1.TabIndex = 5;
            // 
            // ScrollTextDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(446, 133);
            this.Controls.Add(this.aaTextBox1);
            this.Controls.Add(this.flowLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Name = "ScrollTextDialog";
            this.Text = "Title";
            this.FormClosing += new FormClosingEventHandler(this.TextDialog_FormClosing);
            ((System.ComponentModel.ISupportInitialize)this.errorProvider1).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
